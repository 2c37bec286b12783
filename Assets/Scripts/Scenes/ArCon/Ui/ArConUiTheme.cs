/*
 * Defines three fixed palettes of RGBA colours (Classic, Dark and Dynamic) and static properties
 * that read each colour from whichever palette ArConUiStyleProvider.Current selects. The
 * properties look the palette up on every access, so switching Current changes what later reads
 * return; nothing is copied ahead of time. The palette instances are shared, so writing one of
 * their public fields changes what every accessor returns while that palette is current.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using UnityEngine;

    /// <summary>
    /// The colours of the UI in the current style (<see cref="ArConUiStyleProvider.Current"/>), and the palettes of
    /// the offered styles.
    /// </summary>
    public static class ArConUiTheme
    {
        /// <summary>
        /// Holds one Unity colour per UI role, with components from 0 to 1. The fields are plain
        /// public fields, not properties.
        /// </summary>
        public sealed class Palette
        {
            public Color PanelBackground;
            /// <summary>
            /// Uses the same RGB as PanelBackground in each palette, with alpha 0.85, so content
            /// behind the panel shows through faintly.
            /// </summary>
            public Color PanelBackgroundSemiTransparent;
            /// <summary>
            /// In Classic this is black at 55% alpha; Dark raises the alpha to 0.7.
            /// </summary>
            public Color ModalOverlay;
            public Color BodyText;
            public Color BodyTextDim;
            public Color WarningText;
            public Color ButtonBackground;
            /// <summary>
            /// The hover and pressed shades frame the base colour. In Classic, hover (0.27, 0.53,
            /// 0.83) is lighter and pressed (0.14, 0.35, 0.6) is darker than the base (0.2, 0.45,
            /// 0.75).
            /// </summary>
            public Color ButtonBackgroundHover;
            public Color ButtonBackgroundPressed;
            public Color ButtonText;
            /// <summary>
            /// The AppModeOff colours are a muted grey counterpart of the button set, with their
            /// own hover, pressed and text shades.
            /// </summary>
            public Color AppModeOffBackground;
            public Color AppModeOffBackgroundHover;
            public Color AppModeOffBackgroundPressed;
            public Color AppModeOffText;
            public Color FieldBackground;
            public Color FieldBorder;
            public Color FieldText;
            /// <summary>
            /// This colour is partly transparent in every palette (alpha 0.5 or 0.6), so whatever
            /// lies under it stays visible.
            /// </summary>
            public Color DragArmedBackground;
        }

        /// <summary>
        /// Classic is also the initial value of ArConUiStyleProvider.Current, so these colours
        /// apply before any settings are read.
        /// </summary>
        public static readonly Palette Classic = new Palette
        {
            PanelBackground = new Color(0.95f, 0.94f, 0.89f, 1f),
            PanelBackgroundSemiTransparent = new Color(0.95f, 0.94f, 0.89f, 0.85f),
            ModalOverlay = new Color(0f, 0f, 0f, 0.55f),
            BodyText = new Color(0.12f, 0.12f, 0.12f, 1f),
            BodyTextDim = new Color(0.4f, 0.4f, 0.38f, 1f),
            WarningText = new Color(0.75f, 0.12f, 0.12f, 1f),
            ButtonBackground = new Color(0.2f, 0.45f, 0.75f, 1f),
            ButtonBackgroundHover = new Color(0.27f, 0.53f, 0.83f, 1f),
            ButtonBackgroundPressed = new Color(0.14f, 0.35f, 0.6f, 1f),
            ButtonText = Color.white,
            AppModeOffBackground = new Color(0.75f, 0.75f, 0.72f, 1f),
            AppModeOffBackgroundHover = new Color(0.82f, 0.82f, 0.79f, 1f),
            AppModeOffBackgroundPressed = new Color(0.65f, 0.65f, 0.62f, 1f),
            AppModeOffText = new Color(0.3f, 0.3f, 0.3f, 1f),
            FieldBackground = Color.white,
            FieldBorder = new Color(0.55f, 0.55f, 0.52f, 1f),
            FieldText = new Color(0.1f, 0.1f, 0.1f, 1f),
            DragArmedBackground = new Color(1f, 0.85f, 0.3f, 0.6f)
        };

        /// <summary>
        /// Chosen when the normalized style code is "dark".
        /// </summary>
        public static readonly Palette Dark = new Palette
        {
            PanelBackground = new Color(0.12f, 0.13f, 0.15f, 1f),
            PanelBackgroundSemiTransparent = new Color(0.12f, 0.13f, 0.15f, 0.85f),
            ModalOverlay = new Color(0f, 0f, 0f, 0.7f),
            BodyText = new Color(0.9f, 0.9f, 0.88f, 1f),
            BodyTextDim = new Color(0.6f, 0.6f, 0.58f, 1f),
            WarningText = new Color(1f, 0.45f, 0.4f, 1f),
            ButtonBackground = new Color(0.25f, 0.35f, 0.55f, 1f),
            ButtonBackgroundHover = new Color(0.32f, 0.43f, 0.65f, 1f),
            ButtonBackgroundPressed = new Color(0.18f, 0.26f, 0.42f, 1f),
            ButtonText = new Color(0.95f, 0.95f, 0.95f, 1f),
            AppModeOffBackground = new Color(0.3f, 0.3f, 0.32f, 1f),
            AppModeOffBackgroundHover = new Color(0.36f, 0.36f, 0.38f, 1f),
            AppModeOffBackgroundPressed = new Color(0.24f, 0.24f, 0.26f, 1f),
            AppModeOffText = new Color(0.65f, 0.65f, 0.65f, 1f),
            FieldBackground = new Color(0.2f, 0.21f, 0.24f, 1f),
            FieldBorder = new Color(0.45f, 0.46f, 0.5f, 1f),
            FieldText = new Color(0.92f, 0.92f, 0.9f, 1f),
            DragArmedBackground = new Color(0.9f, 0.7f, 0.2f, 0.5f)
        };

        /// <summary>
        /// Chosen when the normalized style code is "dynamic"; any other code falls back to
        /// Classic.
        /// </summary>
        public static readonly Palette Dynamic = new Palette
        {
            PanelBackground = new Color(0.98f, 0.93f, 0.82f, 1f),
            PanelBackgroundSemiTransparent = new Color(0.98f, 0.93f, 0.82f, 0.85f),
            ModalOverlay = new Color(0.1f, 0f, 0.2f, 0.55f),
            BodyText = new Color(0.15f, 0.1f, 0.25f, 1f),
            BodyTextDim = new Color(0.45f, 0.38f, 0.5f, 1f),
            WarningText = new Color(0.8f, 0.1f, 0.3f, 1f),
            ButtonBackground = new Color(0.9f, 0.35f, 0.2f, 1f),
            ButtonBackgroundHover = new Color(0.97f, 0.45f, 0.28f, 1f),
            ButtonBackgroundPressed = new Color(0.75f, 0.27f, 0.14f, 1f),
            ButtonText = Color.white,
            AppModeOffBackground = new Color(0.8f, 0.74f, 0.7f, 1f),
            AppModeOffBackgroundHover = new Color(0.86f, 0.8f, 0.76f, 1f),
            AppModeOffBackgroundPressed = new Color(0.7f, 0.64f, 0.6f, 1f),
            AppModeOffText = new Color(0.4f, 0.32f, 0.3f, 1f),
            FieldBackground = new Color(1f, 0.99f, 0.96f, 1f),
            FieldBorder = new Color(0.6f, 0.45f, 0.4f, 1f),
            FieldText = new Color(0.15f, 0.1f, 0.25f, 1f),
            DragArmedBackground = new Color(0.3f, 0.8f, 0.6f, 0.6f)
        };

        /// <summary>
        /// This is a private shorthand, so every accessor below reads the provider's palette at
        /// call time.
        /// </summary>
        private static Palette Current => ArConUiStyleProvider.Current;

        /// <summary>
        /// Color is a struct, so a caller that stores the returned value keeps the old colour after
        /// a palette switch and must read it again.
        /// </summary>
        public static Color PanelBackground => Current.PanelBackground;
        public static Color PanelBackgroundSemiTransparent => Current.PanelBackgroundSemiTransparent;
        public static Color ModalOverlay => Current.ModalOverlay;
        public static Color BodyText => Current.BodyText;
        public static Color BodyTextDim => Current.BodyTextDim;
        /// <summary>
        /// WarningText has no accessor in this list.
        /// </summary>
        public static Color ButtonBackground => Current.ButtonBackground;
        public static Color ButtonBackgroundHover => Current.ButtonBackgroundHover;
        public static Color ButtonBackgroundPressed => Current.ButtonBackgroundPressed;
        public static Color ButtonText => Current.ButtonText;
        public static Color AppModeOffBackground => Current.AppModeOffBackground;
        public static Color AppModeOffBackgroundHover => Current.AppModeOffBackgroundHover;
        public static Color AppModeOffBackgroundPressed => Current.AppModeOffBackgroundPressed;
        public static Color AppModeOffText => Current.AppModeOffText;
        public static Color FieldBackground => Current.FieldBackground;
        public static Color FieldBorder => Current.FieldBorder;
        public static Color FieldText => Current.FieldText;
        public static Color DragArmedBackground => Current.DragArmedBackground;
    }
}
