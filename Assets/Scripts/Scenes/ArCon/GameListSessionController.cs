using System.Collections;
using Assets.Scripts.GameObjects;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Plays a game list game by game; a sibling of <see cref="CompetitionSessionController"/>. The session plays a
    /// copy of the list and keeps in it each solution found, so that saving offers the list with the progress made.
    /// After the last game the end-of-game screen offers a new game.
    /// </summary>
    public class GameListSessionController : MonoBehaviour
    {
        private DispatcherScript disp;
        private bool advancePending;

        public GameList List { get; private set; }
        public bool IsActive { get { return List != null; } }
        public int GamesTotal { get { return List != null ? List.Count : 0; } }
        public int CurrentIndex { get; private set; }

        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
        }

        public void Begin(GameList list, string path = null)
        {
            if (list == null || list.Count == 0)
                return;
            // The session plays a copy, so solutions written during play never reach the caller's
            // list. A null or empty list leaves any running session as it is.
            var copy = new GameList { msg = list.msg };
            foreach (Game game in list.games)
                copy.games.Add(new Game(game));
            List = copy;
            CurrentIndex = 0;
            advancePending = false;
            StartCurrentGame();
        }

        public void Clear()
        {
            List = null;
            CurrentIndex = 0;
            advancePending = false;
            AwardsBarController.SyncListMessage(disp);
        }

        public string ListMessageForDisplay()
        {
            return List != null ? List.msg : null;
        }

        /// <summary>Keeps the solution of the game just solved and, after the victory fanfare, starts the next one.</summary>
        public IEnumerator HandleSolveRoutine(Game game)
        {
            // advancePending stops a second solve during the fanfare from starting a second
            // advance, which would skip a game.
            if (!IsActive || advancePending)
                yield break;
            if (GameSaveKindSupport.HasSolution(game))
            {
                // The solution goes into the session copy and its state is dropped, so a later
                // save shows this game as solved.
                Game played = List.games[CurrentIndex];
                played.sol = new Game(game).sol;
                played.StripState();
            }
            // After the last game the index stays on it and the overlay replaces the advance.
            if (CurrentIndex + 1 >= List.Count)
            {
                disp.GameControllerSCR?.ShowEndOfGameOverlay();
                yield break;
            }

            // If Clear or Begin runs during the wait, List is no longer this object, and the stale
            // routine must not advance the new session.
            GameList playing = List;
            advancePending = true;
            yield return new WaitForSeconds(disp.GameAudioSCR.VictoryFanfareDurationSeconds);
            advancePending = false;
            if (List != playing)
                yield break;
            disp.DismissEndOfGameUi();
            CurrentIndex++;
            StartCurrentGame();
        }

        public Game CaptureCurrentGameForSave(GameLogic gl, GameSaveKind kind, string msg)
        {
            // Saving with the solution needs a checked solution on the field. Null means there is
            // nothing of that kind to save.
            if (kind == GameSaveKind.WithSolution && !gl.CheckSolutionAndWriteToGame())
                return null;
            var game = new Game(gl.CurrentGame);
            if (kind == GameSaveKind.WithState)
            {
                // A complete field counts as a solution, not as state, and a field without state
                // cells has nothing to save.
                if (gl.HasCompleteSolutionOnField())
                    return null;
                game.st = gl.CollectStateCellsFromPlayField();
                if (!GameSaveKindSupport.HasState(game))
                    return null;
            }
            game.ApplyLoadSaveKind(kind);
            return game;
        }

        /// <summary>The list with the progress made: the solutions found, and the current game as it stands.</summary>
        public GameList CaptureListForSave(GameLogic gl, GameSaveKind kind, string msg)
        {
            // An empty message keeps the list's own message. Any other is trimmed and cut.
            var list = new GameList { msg = string.IsNullOrEmpty(msg) ? List.msg : GameMessage.Clamp(msg) };
            foreach (Game game in List.games)
                list.games.Add(new Game(game));
            Game current = list.games[CurrentIndex];
            // A complete field becomes the current game's solution. Otherwise, unless it was
            // solved earlier, its cells become state.
            if (gl.HasCompleteSolutionOnField() && gl.CheckSolutionAndWriteToGame())
            {
                current.sol = new Game(gl.CurrentGame).sol;
                current.StripState();
            }
            else if (!GameSaveKindSupport.HasSolution(current))
            {
                current.st = gl.CollectStateCellsFromPlayField();
            }
            // With solution needs every game solved. With state needs some progress and at least
            // one unsolved game, so the two kinds never overlap.
            if (kind == GameSaveKind.WithSolution && !list.IsSolved)
                return null;
            if (kind == GameSaveKind.WithState && (list.IsSolved || !GameSaveKindSupport.HasProgress(list)))
                return null;
            if (kind == GameSaveKind.WithState)
            {
                // A solved game's progress is its solution, kept as state cells as when it is played again.
                foreach (Game game in list.games)
                    game.PrepareForListPlayRestore();
            }
            list.ApplyLoadSaveKind(kind);
            return list;
        }

        private void StartCurrentGame()
        {
            // A copy is played, so changes on the field never reach the list entry until a solve
            // writes it back.
            var game = new Game(List.GetGameAt(CurrentIndex));
            game.PrepareForListPlayRestore();
            disp.PendingPresetGame = game;
            disp.PendingEnterShowSolutionMode = false;
            disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            AwardsBarController.SyncListMessage(disp);
        }
    }
}
