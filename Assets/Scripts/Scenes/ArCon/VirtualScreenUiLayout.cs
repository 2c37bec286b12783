using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>UI rects on the virtual screen: the centred column of the screen whose width is at most
    /// height * 100 / minimal Y:X ratio.</summary>
    public static class VirtualScreenUiLayout
    {
        /// <summary>Spans the rect (whose parent covers the screen) from fraction from to fraction to of the
        /// virtual screen's width; its vertical placement stays.</summary>
        public static void ApplyHorizontalBounds(RectTransform rt, float from, float to, float minimalYXRatioPercent)
        {
            if (rt == null)
                return;
            // At least 1, so a zero width cannot divide by zero.
            float screenWidth = Mathf.Max(1f, Screen.width);
            // Span is the virtual width as a fraction of the screen: 1000 of 2000 pixels gives
            // span 0.5 and left 0.25, so from 0 to 1 anchors at 0.25 to 0.75.
            float span = DialogLayoutMetrics.Compute(minimalYXRatioPercent).VirtualScreenWidth / screenWidth;
            float left = (1f - span) / 2f;
            rt.anchorMin = new Vector2(left + from * span, rt.anchorMin.y);
            rt.anchorMax = new Vector2(left + to * span, rt.anchorMax.y);
            // Zero horizontal offsets, so the anchors alone set the width.
            rt.offsetMin = new Vector2(0f, rt.offsetMin.y);
            rt.offsetMax = new Vector2(0f, rt.offsetMax.y);
        }
    }
}
