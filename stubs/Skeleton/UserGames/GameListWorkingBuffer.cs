// SKELETON (issue 10): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The game list being edited in the creator, with its selected slot.</summary>
    public class GameListWorkingBuffer
    {
        public GameList List { get; private set; }

        public int Count
        {
            get { return 0; }
        }

        public int SelectedIndex
        {
            get { return 0; }
        }

        public void Clear()
        {
        }

        public void EnsureStarted()
        {
        }

        public void Load(GameList list, string path)
        {
        }

        public Game GetSelected()
        {
            return null;
        }

        public void ReplaceSelected(Game game)
        {
        }

        public Game ReinitializeSelectedForCurrentLogic()
        {
            return null;
        }

        public GameList BuildForSave(Game selectedOverride, string msg)
        {
            return null;
        }
    }
}
