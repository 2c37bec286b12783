/*
 * Positions the end-of-game bottom bar and its button. The bar is anchored to the bottom edge
 * across the full width and sits PanelPaddingBottom above it. The button stretches over the bar,
 * inset by the same spacing on every side.
 */
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Bottom action bar geometry of the end-of-game overlay:
    /// bar height = button height + 2 * spacing, button inset = spacing.
    /// </summary>
    public static class EndOfGameOverlayLayout
    {
        public static float ButtonInset(DialogLayoutMetrics metrics)
        {
            return metrics.Spacing;
        }

        /// <summary>
        /// With ButtonHeight 80 and Spacing 10, the bar is 80 + 2 × 10 = 100 tall, so the inset
        /// button is exactly 80 tall.
        /// </summary>
        public static float BarHeight(DialogLayoutMetrics metrics)
        {
            return metrics.ButtonHeight + ButtonInset(metrics) * 2f;
        }

        public static Vector2 BarOffsetMin(DialogLayoutMetrics metrics)
        {
            return new Vector2(0f, metrics.PanelPaddingBottom);
        }

        /// <summary>
        /// With PanelPaddingBottom 20 and a bar height of 100, the bar spans y = 20 to y = 120
        /// above the bottom anchor.
        /// </summary>
        public static Vector2 BarOffsetMax(DialogLayoutMetrics metrics)
        {
            return new Vector2(0f, metrics.PanelPaddingBottom + BarHeight(metrics));
        }

        public static void ApplyBarRect(RectTransform bar, DialogLayoutMetrics metrics)
        {
            if (bar == null)
            {
                return;
            }
            bar.anchorMin = new Vector2(0f, 0f);
            bar.anchorMax = new Vector2(1f, 0f);
            bar.pivot = new Vector2(0.5f, 0f);
            bar.offsetMin = BarOffsetMin(metrics);
            bar.offsetMax = BarOffsetMax(metrics);
        }

        public static void ApplyButtonRect(RectTransform button, DialogLayoutMetrics metrics)
        {
            if (button == null)
            {
                return;
            }
            float inset = ButtonInset(metrics);
            button.anchorMin = Vector2.zero;
            button.anchorMax = Vector2.one;
            button.pivot = new Vector2(0.5f, 0.5f);
            button.offsetMin = new Vector2(inset, inset);
            // The negative max offsets pull the top-right corner inward by the same inset that
            // offsetMin pushes the bottom-left corner.
            button.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
