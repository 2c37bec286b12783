// SKELETON (issue 6): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>The sizes of a dialog in reference units (1080 x 1920), computed from the screen's minimal y/x ratio.</summary>
    public sealed class DialogLayoutMetrics
    {
        public float MinimalYXRatioPercent { get; private set; }
        public float VirtualScreenLayoutWidth { get; private set; }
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

        public static DialogLayoutMetrics Compute(float minimalYXRatioPercent)
        {
            return new DialogLayoutMetrics();
        }
    }
}
