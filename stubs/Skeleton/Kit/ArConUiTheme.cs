// SKELETON (issue 6): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>The colours of the current theme.</summary>
    public static class ArConUiTheme
    {
        public static Color PanelBackground { get { return default; } }
        public static Color PanelBackgroundSemiTransparent { get { return default; } }
        public static Color ModalOverlay { get { return default; } }
        public static Color BodyText { get { return default; } }
        public static Color BodyTextDim { get { return default; } }
        public static Color ButtonBackground { get { return default; } }
        public static Color ButtonBackgroundHover { get { return default; } }
        public static Color ButtonBackgroundPressed { get { return default; } }
        public static Color ButtonText { get { return default; } }
        public static Color AppModeOffBackground { get { return default; } }
        public static Color AppModeOffBackgroundHover { get { return default; } }
        public static Color AppModeOffBackgroundPressed { get { return default; } }
        public static Color AppModeOffText { get { return default; } }
        public static Color FieldBackground { get { return default; } }
        public static Color FieldBorder { get { return default; } }
        public static Color FieldText { get { return default; } }
        public static Color DragArmedBackground { get { return default; } }
    }
}
