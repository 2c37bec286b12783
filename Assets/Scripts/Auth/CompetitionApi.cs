/*
 * Talks to the competition endpoints of the game server and maps their JSON answers into small
 * result classes. GetActive lists the running rounds, Start returns the first unsolved task of a
 * round, and Solve hands in a task and gets back the next task or the award. Cancel and
 * UnsubscribeTournament give up a round or a tournament. Every call goes through GServerAPIClient
 * with the same query suffix, and answers are read as MyJsonUtil dictionaries through tolerant
 * Read helpers that fall back to defaults on missing or unexpected values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Assets.Scripts.App;
using Assets.Scripts.Scenes.ArCon;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Competitions: the running rounds of the subscribed tournaments, played task by task in order.
    /// A logged-in player is named by the token, an anonymous one by the installation id.
    /// </summary>
    public static class CompetitionApi
    {
        public sealed class ActiveCompetition
        {
            public int       id;
            public int       tournament_id;
            /// <summary>
            /// The seq of the next unsolved task, counting from 1; GetActive defaults it to 1 when
            /// the server leaves it out.
            /// </summary>
            public int       next_seq;
            /// <summary>
            /// Defaults to 3 in GetActive and Start when absent; with next_seq 4 and games_total 3,
            /// HasPlayableTasks is false.
            /// </summary>
            public int       games_total;
            public string    tournament_name;
            public string    title;
            public string    period_kind;
            public string    period_key;
            public string    prize_collectible_code;
            public string    prize_image_url;
            public DateTime? starts_at;
            public DateTime? ends_at;
            public DateTime? started_at;

            /// <summary>A task is still unsolved (seq counts from 1).</summary>
            public bool HasPlayableTasks => next_seq <= games_total;
        }

        /// <summary>One task of a round: its place (from 1) and the game.</summary>
        public sealed class GameSlot
        {
            public int  seq;
            public Game task;
        }

        public sealed class StartResult
        {
            public GameSlot game;
            public string   tournament_name;
            public string   period_key;
            public int      games_total;
        }

        public sealed class SolveResult
        {
            public bool     completed;
            public GameSlot next_game;
            public int      next_seq;
            public int      solved_seq;
            public int      games_total;
            public string   tournament_name;
            public string   period_key;
            public string   awarded_collectible_code;
            public int      awarded_quantity;
        }

        /// <summary>
        /// True for an online session with tokens and also for an offline session; in the offline
        /// case the access token may be empty, and no Authorization header is then sent.
        /// </summary>
        public static bool UseAuth() => AuthSession.Instance.IsLoggedIn;

        /// <summary>app=…, and for a player who is not logged in the installation id.</summary>
        public static string QuerySuffix()
        {
            string query = "app=" + Uri.EscapeDataString(ApplicationSettings.AppCode);
            // A player who is not logged in has no token, so the installation id is what names
            // them to the server.
            if (!UseAuth())
                query += "&installation_id=" + Uri.EscapeDataString(AnonymousUserService.InstallationId);
            return query;
        }

        public static IEnumerator GetActive(Action<ApiResult, List<ActiveCompetition>> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Get("/competitions/active?" + QuerySuffix(), r => result = r, UseAuth());
            List<ActiveCompetition> list = null;
            // On failure the callback gets a null list; on success a body without an items array
            // gives an empty list.
            if (result != null && result.Success)
            {
                list = new List<ActiveCompetition>();
                foreach (var d in ReadItems(result.Body))
                {
                    list.Add(new ActiveCompetition
                    {
                        id                     = ReadInt(d, "id", 0),
                        tournament_id          = ReadInt(d, "tournament_id", 0),
                        next_seq               = ReadInt(d, "next_seq", 1),
                        games_total            = ReadInt(d, "games_total", 3),
                        tournament_name        = ReadString(d, "tournament_name"),
                        title                  = ReadString(d, "title"),
                        period_kind            = ReadString(d, "period_kind"),
                        period_key             = ReadString(d, "period_key"),
                        prize_collectible_code = ReadString(d, "prize_collectible_code"),
                        prize_image_url        = ReadString(d, "prize_image_url"),
                        starts_at              = ReadDateTime(d, "starts_at"),
                        ends_at                = ReadDateTime(d, "ends_at"),
                        started_at             = ReadDateTime(d, "started_at")
                    });
                }
            }
            onComplete?.Invoke(result, list);
        }

        /// <summary>Starts (or resumes) a round: the first unsolved task.</summary>
        public static IEnumerator Start(int competitionId, Action<ApiResult, StartResult> onComplete)
        {
            ApiResult result = null;
            yield return Post("/competitions/" + competitionId + "/start", "{}", r => result = r);
            var d = Parsed(result);
            // A null parsed result, passed along with the ApiResult, tells the caller the call
            // failed or the body was not a JSON object.
            StartResult parsed = d == null ? null : new StartResult
            {
                game            = ReadSlot(d, "game"),
                tournament_name = ReadString(d, "tournament_name"),
                period_key      = ReadString(d, "period_key"),
                games_total     = ReadInt(d, "games_total", 3)
            };
            onComplete?.Invoke(result, parsed);
        }

        /// <summary>Hands in the solution of task seq; the answer holds the next task or the award.</summary>
        public static IEnumerator Solve(int competitionId, int seq, Game game, Action<ApiResult, SolveResult> onComplete)
        {
            var body = new StringBuilder();
            body.Append("{\"seq\":").Append(seq).Append(",\"sol\":");
            // The solution values are written as JSON strings unless the game uses the decimal
            // representation; the body has the form {"seq":2,"sol":...}.
            Game.AppendXyValueArr(body, game.sol, game.Representation, asString: !game.IsDecimalRepresentation);
            body.Append('}');
            ApiResult result = null;
            yield return Post("/competitions/" + competitionId + "/solve", body.ToString(), r => result = r);
            var d = Parsed(result);
            // Missing keys fall back to false, null or 0, so the caller reads completed and the
            // award fields, or next_game, depending on which the answer carried.
            SolveResult parsed = d == null ? null : new SolveResult
            {
                completed                = ReadBool(d, "completed"),
                next_game                = ReadSlot(d, "next_game"),
                next_seq                 = ReadInt(d, "next_seq", 0),
                solved_seq               = ReadInt(d, "solved_seq", 0),
                games_total              = ReadInt(d, "games_total", 0),
                tournament_name          = ReadString(d, "tournament_name"),
                period_key               = ReadString(d, "period_key"),
                awarded_collectible_code = ReadString(d, "awarded_collectible_code"),
                awarded_quantity         = ReadInt(d, "awarded_quantity", 0)
            };
            onComplete?.Invoke(result, parsed);
        }

        /// <summary>Gives up the round.</summary>
        public static IEnumerator Cancel(int competitionId, Action<ApiResult> onComplete)
        {
            // Returns the enumerator of Post directly instead of yielding it. Because the request
            // is sent by an iterator, nothing goes out until the caller runs the returned
            // enumerator as a coroutine.
            return Post("/competitions/" + competitionId + "/cancel", "{}", onComplete);
        }

        public static IEnumerator UnsubscribeTournament(int tournamentId, Action<ApiResult> onComplete)
        {
            return Post("/tournaments/" + tournamentId + "/unsubscribe", "{}", onComplete);
        }

        private static IEnumerator Post(string path, string body, Action<ApiResult> onComplete)
        {
            // Every POST carries the same query suffix, and the token only when UseAuth is true,
            // just like the GET calls.
            return GServerAPIClient.PostJson(path + "?" + QuerySuffix(), body, onComplete, UseAuth());
        }

        private static Dictionary<string, object> Parsed(ApiResult result)
        {
            // Null for a failed call, an empty body, text that is not JSON, or JSON whose root is
            // not an object.
            return result != null && result.Success ? MyJsonUtil.FromJson(result.Body) : null;
        }

        private static GameSlot ReadSlot(Dictionary<string, object> d, string key)
        {
            // A missing key or a non-object value gives no slot at all; a slot whose task is not
            // an object keeps its seq but has a null task.
            if (!d.TryGetValue(key, out var raw) || !(raw is Dictionary<string, object> slot))
                return null;
            return new GameSlot
            {
                seq  = ReadInt(slot, "seq", 0),
                task = slot.TryGetValue("task", out var task) && task is Dictionary<string, object> t ? Game.FromDict(t) : null
            };
        }

        // ---- JSON readers (MyJsonUtil dictionaries: numbers are long or double, dates strings) ----

        /// <summary>The objects of an {"items":[…]} answer.</summary>
        internal static IEnumerable<Dictionary<string, object>> ReadItems(string json)
        {
            var d = MyJsonUtil.FromJson(json);
            // Runs lazily: the JSON is parsed only when enumeration starts, and a missing or
            // non-array items yields nothing.
            if (d == null || !d.TryGetValue("items", out var raw) || !(raw is List<object> items))
                yield break;
            foreach (var item in items)
            {
                // Array elements that are not objects are skipped.
                if (item is Dictionary<string, object> row)
                    yield return row;
            }
        }

        public static int ReadInt(Dictionary<string, object> d, string key, int defaultValue)
        {
            if (d == null || !d.TryGetValue(key, out var raw) || raw == null)
                return defaultValue;
            switch (raw)
            {
                // MyJsonUtil gives integers as long and other numbers as double; a double is
                // truncated toward zero, so 2.9 reads as 2.
                case long l: return (int)l;
                case double f: return (int)f;
                // Any other value, such as the string "7", goes through an invariant-culture
                // integer parse; "7.5" or "abc" fail and give the default.
                default: return int.TryParse(raw.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : defaultValue;
            }
        }

        public static string ReadString(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var raw) || raw == null)
                return null;
            // Numbers are formatted with the invariant culture, so 1.5 becomes "1.5" whatever the
            // device language.
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        public static bool ReadBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var raw) || raw == null)
                return false;
            if (raw is bool b)
                return b;
            // Only the exact strings "true" and "1" count as true; "True" or "yes" read as false.
            if (raw is string s)
                return s == "true" || s == "1";
            // Numbers count as true when their integer value is not zero; 0.5 truncates to 0 and
            // so reads as false.
            return ReadInt(d, key, 0) != 0;
        }

        public static DateTime? ReadDateTime(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var raw) || raw == null)
                return null;
            // A string without an offset is taken as UTC and one with an offset is converted to
            // UTC, so a parsed value has Kind Utc; text that does not parse gives null.
            return DateTime.TryParse(raw.ToString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : (DateTime?)null;
        }
    }
}
