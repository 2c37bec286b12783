// SKELETON (issue 6): compiles the callers; real behaviour pending.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>Applies the current theme's look to uGUI and TextMesh Pro elements.</summary>
    public static class ArConUgUiStyles
    {
        public static void ApplyTitleLabel(TextMeshProUGUI label)
        {
        }

        public static void ApplyBodyLabel(TextMeshProUGUI label)
        {
        }

        public static void ApplyWarningLabel(TextMeshProUGUI label)
        {
        }

        public static void SetWordWrapping(TextMeshProUGUI label, bool wrap)
        {
        }

        public static void ApplyPanelBackground(Image image)
        {
        }

        public static void ApplySolidFill(Image image, Color color)
        {
        }

        public static void ApplyActionButton(Button button)
        {
        }

        public static void ApplyDropdown(TMP_Dropdown dropdown)
        {
        }

        public static void ApplyInputField(TMP_InputField field, Image border = null)
        {
        }
    }
}
