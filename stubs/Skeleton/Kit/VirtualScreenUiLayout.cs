// SKELETON (issue 6): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Util
{
    /// <summary>Places UI inside the centred virtual-screen column whose width is at most height * 100 / ratio.</summary>
    public static class VirtualScreenUiLayout
    {
        public static void ApplyHorizontalBounds(RectTransform rt, float fromX, float toX, float minimalYXRatioPercent)
        {
        }
    }
}
