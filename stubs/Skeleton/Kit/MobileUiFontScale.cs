// SKELETON (issue 6): compiles the callers; real behaviour pending.
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Font sizes scaled for small screens, and fitting button labels.</summary>
    public static class MobileUiFontScale
    {
        public static float ScaledTmpFontSize(float fontSize)
        {
            return 0f;
        }

        public static void ApplyMenuActionButton(Button button, DialogLayoutMetrics metrics = null)
        {
        }

        public static void ApplyTmpLabel(TextMeshProUGUI label, DialogLayoutMetrics metrics, Color color)
        {
        }

        public static void FitButtonLabel(Button button, float fontSize, float minFraction = 0.45f)
        {
        }
    }
}
