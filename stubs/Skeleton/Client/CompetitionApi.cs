// SKELETON (issue 5): compiles the callers; real behaviour pending.
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Scenes.ArCon;

namespace Assets.Scripts.Auth
{
    /// <summary>Competitions of the tournaments: the active ones, start, solve, cancel; and the JSON readers.</summary>
    public static class CompetitionApi
    {
        public sealed class ActiveCompetition
        {
            public int id;
            public int tournament_id;
            public string tournament_name;
            public string title;
            public string period_kind;
            public string period_key;
            public string prize_collectible_code;
            public string prize_image_url;
            public int next_seq;
            public int games_total;
            public DateTime? starts_at;
            public DateTime? ends_at;
            public DateTime? started_at;

            public bool HasPlayableTasks
            {
                get { return false; }
            }
        }

        /// <summary>One task of a competition: its place in the sequence and the game.</summary>
        public sealed class GameSlot
        {
            public int seq;
            public Game task;
        }

        public sealed class StartResult
        {
            public GameSlot game;
            public string tournament_name;
            public string period_key;
            public int games_total;
        }

        public sealed class SolveResult
        {
            public bool completed;
            public GameSlot next_game;
            public int next_seq;
            public int solved_seq;
            public int games_total;
            public string tournament_name;
            public string period_key;
            public string awarded_collectible_code;
            public int awarded_quantity;
        }

        public static string QuerySuffix()
        {
            return "";
        }

        public static bool UseAuth()
        {
            return false;
        }

        public static IEnumerator GetActive(Action<ApiResult, List<ActiveCompetition>> onComplete)
        {
            yield break;
        }

        public static IEnumerator Start(int competitionId, Action<ApiResult, StartResult> onComplete)
        {
            yield break;
        }

        public static IEnumerator Solve(int competitionId, int seq, Game game, Action<ApiResult, SolveResult> onComplete)
        {
            yield break;
        }

        public static IEnumerator Cancel(int competitionId, Action<ApiResult> onComplete)
        {
            yield break;
        }

        public static IEnumerator UnsubscribeTournament(int tournamentId, Action<ApiResult> onComplete)
        {
            yield break;
        }

        public static int ReadInt(Dictionary<string, object> d, string key, int defaultValue)
        {
            return defaultValue;
        }

        public static string ReadString(Dictionary<string, object> d, string key)
        {
            return null;
        }

        public static bool ReadBool(Dictionary<string, object> d, string key)
        {
            return false;
        }

        public static DateTime? ReadDateTime(Dictionary<string, object> d, string key)
        {
            return null;
        }
    }
}
