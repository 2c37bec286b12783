// SKELETON (issue 6): compiles the callers; real behaviour pending.
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Sizes of the number-set dialog.</summary>
    public static class NumberSetConfiguratorLayout
    {
        public static void ApplyPanelAnchors(RectTransform panel, float minimalYXRatioPercent, int screenWidth, int screenHeight)
        {
        }

        public static float DropdownHeight(DialogLayoutMetrics metrics)
        {
            return 0f;
        }

        public static float DropdownTemplateHeight(DialogLayoutMetrics metrics, int visibleRows)
        {
            return 0f;
        }
    }
}
