// SKELETON (issue 6): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>Text sizes of the game message bar.</summary>
    public static class GameMessageBarTextFit
    {
        public static float ScaledFontSizeMax()
        {
            return 0f;
        }
    }
}
