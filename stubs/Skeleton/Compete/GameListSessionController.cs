// SKELETON (issue 11): compiles the callers; real behaviour pending.
using System.Collections;
using Assets.Scripts.GameObjects;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Plays a game list game by game; a sibling of CompetitionSessionController.</summary>
    public class GameListSessionController : MonoBehaviour
    {
        public bool IsActive
        {
            get { return false; }
        }

        public GameList List { get; private set; }

        public int GamesTotal
        {
            get { return 0; }
        }

        public int CurrentIndex
        {
            get { return 0; }
        }

        public void Init(DispatcherScript disp)
        {
        }

        public void Begin(GameList list, string path = null)
        {
        }

        public void Clear()
        {
        }

        public string ListMessageForDisplay()
        {
            return null;
        }

        public Game CaptureCurrentGameForSave(GameLogic gl, GameSaveKind kind, string msg)
        {
            return null;
        }

        public GameList CaptureListForSave(GameLogic gl, GameSaveKind kind, string msg)
        {
            return null;
        }

        /// <summary>After a solve in list play (GameLogic calls it, as CompetitionSessionController's): the next game.</summary>
        public IEnumerator HandleSolveRoutine(Game game)
        {
            yield break;
        }
    }
}
