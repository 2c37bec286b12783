namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Font size cap of the texts in the game message bar (and the bars beside it).</summary>
    public static class GameMessageBarTextFit
    {
        public const float FontSizeMax = 40f;

        public static float ScaledFontSizeMax()
        {
            // 40 is the unscaled cap. The mobile font scale sets the size actually used.
            return MobileUiFontScale.ScaledTmpFontSize(FontSizeMax);
        }
    }
}
