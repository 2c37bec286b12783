// SKELETON (issue 6): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Util
{
    /// <summary>Fits world-space sprites to the centred virtual-screen column.</summary>
    public static class VirtualScreenWorldLayout
    {
        public static void FitSpriteToVirtualScreen(Transform sprite, float minimalYXRatioPercent)
        {
        }
    }
}
