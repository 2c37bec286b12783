// SKELETON (issue 6): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Util
{
    /// <summary>Small helpers.</summary>
    public static class MyUtil
    {
        public static Color getOppositeBlackWhiteColor(Color color)
        {
            return default;
        }
    }
}
