/*
 * Paints uGUI and TextMeshPro elements with colours read from ArConUiTheme when each helper is
 * called, so an element takes whichever palette ArConUiStyleProvider.Current holds at that moment.
 * Elements styled earlier keep their old colours until a helper runs on them again. Every helper
 * returns without change when its target is null. Widgets with a background image go through
 * ApplySolidFill, which turns the image into a flat coloured rectangle.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>Colours of the current <see cref="ArConUiTheme"/> applied to labels, buttons, fields and panels.</summary>
    public static class ArConUgUiStyles
    {
        public static void ApplyBodyLabel(TMP_Text label)
        {
            if (label != null)
                label.color = ArConUiTheme.BodyText;
        }

        public static void ApplyTitleLabel(TMP_Text label)
        {
            // Titles currently get the same body text colour as ordinary labels.
            ApplyBodyLabel(label);
        }

        public static void ApplyWarningLabel(TMP_Text label)
        {
            // The colour is read straight from the current palette because ArConUiTheme has no
            // WarningText accessor.
            if (label != null)
                label.color = ArConUiStyleProvider.Current.WarningText;
        }

        public static void SetWordWrapping(TMP_Text label, bool wrap)
        {
            if (label != null)
                label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public static void ApplySolidFill(Image image, Color color)
        {
            if (image == null)
                return;
            // Clearing the sprite and using the Simple type leaves a plain rectangle tinted by the
            // colour, instead of a sliced or textured sprite multiplied by it.
            image.sprite = null;
            image.type = Image.Type.Simple;
            image.color = color;
        }

        public static void ApplyPanelBackground(Image image)
        {
            ApplySolidFill(image, ArConUiTheme.PanelBackground);
        }

        /// <summary>Button background and label colour.</summary>
        public static void ApplyActionButton(Button button)
        {
            if (button == null)
                return;
            // The target graphic is used when it is an Image, otherwise the button's own Image; if
            // neither exists, ApplySolidFill gets null and does nothing.
            ApplySolidFill(button.targetGraphic as Image ?? button.GetComponent<Image>(), ArConUiTheme.ButtonBackground);
            // Passing true also finds a label on an inactive child, so the label is coloured even
            // while hidden.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
                label.color = ArConUiTheme.ButtonText;
        }

        public static void ApplyInputField(TMP_InputField input, Image border = null)
        {
            if (input == null)
                return;
            ApplySolidFill(input.targetGraphic as Image ?? input.GetComponent<Image>(), ArConUiTheme.FieldBackground);
            if (input.textComponent != null)
                input.textComponent.color = ArConUiTheme.FieldText;
            // The placeholder takes the dim body colour so it stands apart from typed text.
            if (input.placeholder != null)
                input.placeholder.color = ArConUiTheme.BodyTextDim;
            // The border is optional because the field itself has no reference to it.
            if (border != null)
                border.color = ArConUiTheme.FieldBorder;
        }

        public static void ApplyDropdown(TMP_Dropdown dropdown)
        {
            if (dropdown == null)
                return;
            ApplySolidFill(dropdown.targetGraphic as Image ?? dropdown.GetComponent<Image>(), ArConUiTheme.FieldBackground);
            if (dropdown.captionText != null)
                dropdown.captionText.color = ArConUiTheme.FieldText;
        }
    }
}
