/*
 * Runs a multi-game competition inside the play scene. Begin stores the competition id, the
 * current sequence number and the display data, hides the awards bar and shows a status line. For
 * each solved game, HandleSolveRoutine calls CompetitionApi.Solve and then either loads the next
 * preset game or ends the run. Ending applies the award, lets Clear restore the bars, refreshes
 * the mailbox and awards, and starts a normal game. Init must come first, because the bar, audio
 * and state calls all go through the dispatcher.
 */
using System.Collections;
using Assets.Scripts.Auth;
using static Assets.Scripts.Auth.CompetitionApi;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public class CompetitionSessionController : MonoBehaviour
    {
        private DispatcherScript disp;
        private int competitionId;
        private int currentSeq;
        /// <summary>
        /// Default game count; Begin and Clear both fall back to 3 when no positive total is given.
        /// </summary>
        private int gamesTotal = 3;
        private string tournamentName = "";
        private string periodKey = "";
        /// <summary>
        /// True while a Solve request is in flight, so a second solve reported during that time is
        /// ignored.
        /// </summary>
        private bool solvePending;

        public bool IsActive { get { return competitionId > 0; } }
        public int CompetitionId { get { return competitionId; } }
        public int CurrentSeq { get { return currentSeq; } }
        public int GamesTotal { get { return gamesTotal; } }
        public string TournamentName { get { return tournamentName; } }
        public string PeriodKey { get { return periodKey; } }

        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
        }

        public void Begin(int competitionId, int firstSeq, string tournamentName = "", string periodKey = "", int gamesTotal = 3)
        {
            this.competitionId = competitionId;
            this.currentSeq = firstSeq;
            this.tournamentName = tournamentName != null ? tournamentName : "";
            this.periodKey = periodKey != null ? periodKey : "";
            // A total of 0 or less becomes 3, so the status line and the finish check always get a
            // positive total.
            this.gamesTotal = gamesTotal > 0 ? gamesTotal : 3;
            this.solvePending = false;
            // The awards bar stays hidden for the whole run, and Clear shows it again.
            AwardsBarController.SetBarVisible(disp, false);
            PushStatusToMessageBar();
        }

        public void Clear()
        {
            competitionId = 0;
            currentSeq = 0;
            gamesTotal = 3;
            tournamentName = "";
            periodKey = "";
            solvePending = false;
            AwardsBarController.SetBarVisible(disp, true);
            ClearStatusFromMessageBar();
        }

        /// <summary>
        /// Decides from the server reply whether the run is over. An explicit completed flag wins,
        /// and a supplied next task means it is not over. Otherwise the sequence is compared with a
        /// total taken from the server, then the local value, then 3. Example: no next game,
        /// games_total 0, local total 3, solved_seq 2 and currentSeq 3 give true through the
        /// currentSeq check.
        /// </summary>
        public static bool IsCompetitionFinished(SolveResult solve, int currentSeq, int gamesTotal)
        {
            if (solve == null)
                return false;
            if (solve.completed)
                return true;
            if (solve.next_game != null && solve.next_game.task != null)
                return false;

            int total = solve.games_total > 0 ? solve.games_total : gamesTotal;
            if (total <= 0)
                total = 3;
            if (solve.solved_seq >= total)
                return true;
            if (currentSeq >= total)
                return true;
            return false;
        }

        public string FormatStatusLine()
        {
            if (!IsActive)
                return "";
            // An empty name or period key is shown as a dash, so every placeholder of the
            // localized template is filled.
            return HexLocalization.Format("messages.play_status",
                "name", string.IsNullOrEmpty(tournamentName) ? "—" : tournamentName,
                "key", string.IsNullOrEmpty(periodKey) ? "—" : periodKey,
                "seq", currentSeq.ToString(),
                "total", gamesTotal.ToString());
        }

        private void PushStatusToMessageBar()
        {
            var bar = GameMessageBarController.EnsureOn(disp);
            if (bar != null)
                bar.SetCompetitionStatus(FormatStatusLine());
        }

        private void ClearStatusFromMessageBar()
        {
            // Looks up the bar among inactive children too but never creates one, unlike
            // PushStatusToMessageBar, which uses EnsureOn.
            GameMessageBarController bar = null;
            if (disp != null && disp.UpperMenuControllerGO != null)
                bar = disp.UpperMenuControllerGO.GetComponentInChildren<GameMessageBarController>(true);
            if (bar != null)
                bar.SetCompetitionStatus(null);
        }

        public IEnumerator HandleSolveRoutine(Game game, int cellCount)
        {
            if (!IsActive || solvePending || disp == null)
                yield break;

            // The fanfare end time is taken before the request, so the wait below covers only what
            // is left. Example: a 7 s fanfare and a 2 s request leave a 5 s wait. Without an audio
            // script, 7 s is assumed.
            float fanfareDuration = disp.GameAudioSCR != null
                ? disp.GameAudioSCR.VictoryFanfareDurationSeconds
                : 7f;
            float fanfareEndsAt = Time.realtimeSinceStartup + fanfareDuration;

            solvePending = true;

            ApiResult result = null;
            SolveResult solve = null;
            yield return CompetitionApi.Solve(competitionId, currentSeq, game,
                delegate(ApiResult r, SolveResult parsed)
                {
                    result = r;
                    solve = parsed;
                });

            // Reset before any early exit below, so a failed request does not block later solves.
            solvePending = false;

            float remaining = fanfareEndsAt - Time.realtimeSinceStartup;
            if (remaining > 0f)
                yield return new WaitForSeconds(remaining);
            // The end-of-game UI is dismissed on every path, failure included, but only after the
            // fanfare time has passed.
            disp.DismissEndOfGameUi();

            // On failure the run stays active and currentSeq is unchanged.
            if (result == null || !result.Success || solve == null)
            {
                Debug.LogWarning("Competition solve failed: " + (result != null && result.ErrorDetail != null ? result.ErrorDetail : "unknown"));
                yield break;
            }

            if (IsCompetitionFinished(solve, currentSeq, gamesTotal))
            {
                // The award is applied before Clear, and the awards bar is refreshed after Clear
                // has made it visible again.
                AwardsBarController.ApplyGrantedAward(solve.awarded_collectible_code, solve.awarded_quantity);
                Clear();
                var barEnsured = AwardsBarController.EnsureOn(disp);
                if (barEnsured != null)
                    barEnsured.RefreshDisplay();
                yield return RefreshUiRoutine();
                StartNormalGameAfterCompetition();
                yield break;
            }

            if (solve.next_game == null || solve.next_game.task == null)
            {
                Debug.LogWarning("Competition next game missing");
                yield break;
            }

            // Server values replace the local display data only when present, so empty fields keep
            // what Begin set.
            if (!string.IsNullOrEmpty(solve.tournament_name))
                tournamentName = solve.tournament_name;
            if (!string.IsNullOrEmpty(solve.period_key))
                periodKey = solve.period_key;
            if (solve.games_total > 0)
                gamesTotal = solve.games_total;

            currentSeq = solve.next_seq;
            PushStatusToMessageBar();
            // The next task is set as PendingPresetGame before the state change, whereas
            // StartNormalGameAfterCompetition sets it to null.
            disp.PendingPresetGame = solve.next_game.task;
            disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
        }

        private void StartNormalGameAfterCompetition()
        {
            if (disp == null)
                return;
            disp.PendingPresetGame = null;
            disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
        }

        /// <summary>
        /// Refreshes the mailbox list first, then the awards bar, and updates the mailbox icon only
        /// after both have finished.
        /// </summary>
        public static IEnumerator RefreshUiRoutine(DispatcherScript dispatcher)
        {
            yield return CompetitionMailboxService.RefreshRoutine();
            yield return AwardsBarController.RefreshRoutine(dispatcher);
            if (dispatcher != null && dispatcher.UpperMenuControllerSCR != null)
                dispatcher.UpperMenuControllerSCR.RefreshMailboxIcon();
        }

        private IEnumerator RefreshUiRoutine()
        {
            yield return RefreshUiRoutine(disp);
        }
    }
}
