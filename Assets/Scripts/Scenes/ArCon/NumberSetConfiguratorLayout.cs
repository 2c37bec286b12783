using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Layout of the number-set dialog: a centred panel (its height follows its content) and its dropdowns.</summary>
    public static class NumberSetConfiguratorLayout
    {
        /// <summary>Part of the virtual screen's width that the panel takes.</summary>
        public const float PanelWidthFraction = 0.9f;

        public static void ApplyPanelAnchors(RectTransform panel, float minimalYXRatioPercent, float screenWidth, float screenHeight)
        {
            if (panel == null)
                return;
            float width = Mathf.Max(1f, screenWidth);
            // Width is capped at height*100/ratio. On 2000x1000 with ratio 75 the virtual width is
            // 1333, so side = (1 - 1333*0.9/2000)/2 = 0.2. A ratio of 0 or less uses the full
            // width, so side = 0.05.
            float virtualWidth = minimalYXRatioPercent > 0f
                ? Mathf.Min(width, Mathf.Max(1f, screenHeight) * 100f / minimalYXRatioPercent)
                : width;
            float side = (1f - virtualWidth * PanelWidthFraction / width) / 2f;
            panel.anchorMin = new Vector2(side, 0.5f);
            panel.anchorMax = new Vector2(1f - side, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            // Width comes only from the anchors; the height is kept for the content size fitter.
            panel.sizeDelta = new Vector2(0f, panel.sizeDelta.y);
        }

        public static float DropdownHeight(DialogLayoutMetrics metrics)
        {
            return metrics.InputFieldHeight;
        }

        /// <summary>Height of an open option list showing count options.</summary>
        public static float DropdownTemplateHeight(DialogLayoutMetrics metrics, int count)
        {
            // At least one row, so an empty list still opens with some height.
            return Mathf.Max(1, count) * DropdownHeight(metrics);
        }
    }
}
