/*
 * Turns the current Screen size and a minimal Y:X ratio into a single scale factor, then
 * multiplies fixed reference sizes by it. The result is a snapshot of the screen at the moment
 * Compute runs; it does not change when the window is resized, so callers must compute it again.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using UnityEngine;

    /// <summary>
    /// Sizes of the dialogs and panels, in canvas units, for the current screen. The virtual screen is the centred
    /// column whose width is at most height * 100 / minimal Y:X ratio; the reference sizes belong to a 1080 x 1920
    /// virtual screen and scale with it.
    /// </summary>
    public sealed class DialogLayoutMetrics
    {
        /// <summary>
        /// The fixed sizes in Compute are measured against this 1080 x 1920 portrait reference.
        /// </summary>
        public const float ReferenceWidth = 1080f;
        public const float ReferenceHeight = 1920f;

        /// <summary>
        /// This value is a percentage of height over width. For example, 150 allows a width of at
        /// most height / 1.5.
        /// </summary>
        public float MinimalYXRatioPercent { get; private set; }
        public float VirtualScreenWidth { get; private set; }
        public float ButtonHeight { get; private set; }
        public float ButtonFontSize { get; private set; }
        public float BodyFontSize { get; private set; }
        public float TitleFontSize { get; private set; }
        public float TitleRowHeight { get; private set; }
        public float LabelRowHeight { get; private set; }
        public float InputFieldHeight { get; private set; }
        public float RadioButtonSize { get; private set; }
        public float MessageHeight { get; private set; }
        public float TreeViewportHeight { get; private set; }
        public float Spacing { get; private set; }
        public float PanelPaddingTop { get; private set; }
        public float PanelPaddingBottom { get; private set; }
        public float PanelPaddingHorizontal { get; private set; }

        /// <summary>
        /// Both dimensions are clamped to at least 1, so a zero-sized screen reported at start-up
        /// gives a tiny scale instead of a division by zero.
        /// </summary>
        public static DialogLayoutMetrics Compute(float minimalYXRatioPercent)
        {
            float height = Mathf.Max(1f, Screen.height);
            float width = Mathf.Max(1f, Screen.width);
            // A ratio of zero or less turns off the width cap.
            if (minimalYXRatioPercent > 0f)
                width = Mathf.Min(width, height * 100f / minimalYXRatioPercent);
            // Taking the smaller ratio keeps the reference layout inside both dimensions. For
            // example, a 1920 x 1080 landscape screen with a ratio of 150 caps the width at 720,
            // so s = min(0.667, 0.5625) = 0.5625 and ButtonHeight becomes 61.9.
            float s = Mathf.Min(width / ReferenceWidth, height / ReferenceHeight);
            return new DialogLayoutMetrics
            {
                MinimalYXRatioPercent = minimalYXRatioPercent,
                VirtualScreenWidth = width,
                ButtonHeight = 110f * s,
                ButtonFontSize = 36f * s,
                BodyFontSize = 32f * s,
                TitleFontSize = 46f * s,
                TitleRowHeight = 80f * s,
                LabelRowHeight = 52f * s,
                InputFieldHeight = 88f * s,
                RadioButtonSize = 48f * s,
                MessageHeight = 104f * s,
                TreeViewportHeight = 720f * s,
                Spacing = 18f * s,
                PanelPaddingTop = 36f * s,
                PanelPaddingBottom = 36f * s,
                PanelPaddingHorizontal = 40f * s
            };
        }
    }
}
