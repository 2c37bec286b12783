// SKELETON (issue 10): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Util.Qr
{
    /// <summary>Turns a QR module matrix into a texture.</summary>
    public static class QrCodeTextureFactory
    {
        public static Texture2D Create(bool[,] modules, int pixelsPerModule)
        {
            return null;
        }
    }
}
