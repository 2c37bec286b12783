// SKELETON (issue 9): compiles the callers; real behaviour pending.
using Assets.Scripts.Scenes.ArCon;

namespace Assets.Scripts.GameObjects
{
    /// <summary>The rules of the running game on the play field: moves, solution check, show-solution mode, the end of a game.</summary>
    public class GameLogic
    {
        public Game CurrentGame { get; private set; }
        public bool IsShowSolutionMode { get; private set; }

        public void EnterShowSolutionMode()
        {
        }

        public bool HasStateCellsOnField()
        {
            return false;
        }

        public bool HasCompleteSolutionOnField()
        {
            return false;
        }

        public bool CheckSolutionAndWriteToGame()
        {
            return false;
        }

        public void SyncGameFromPlayField()
        {
        }

        public void CaptureSolutionOrStateIntoCurrentGame()
        {
        }

        public int[][] CollectStateCellsFromPlayField()
        {
            return new int[0][];
        }

        public void StopEndOfGameSequence()
        {
        }
    }
}
