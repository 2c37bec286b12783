/*
 * Wraps the tournament and prize-image HTTP endpoints as coroutines and turns their JSON replies
 * into plain data classes. Each request method builds a path, appends the shared query suffix from
 * CompetitionApi and passes its auth flag to GServerAPIClient. It then yields until the callback
 * stores the ApiResult, parses the body only when Ok accepts it, and hands both the result and the
 * parsed object to onComplete. Replies are read through MyJsonUtil dictionaries and the
 * CompetitionApi Read helpers. Outgoing bodies come from Draft.ToJson, small dictionaries, or the
 * hand-built manual competition JSON. Nothing is sent until the caller drives the returned
 * enumerator as a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Турниры: подписка, приглашения, участники, ручные/авто задания, приз.
    /// </summary>
    public static class TournamentApi
    {
        /// <summary>
        /// Values for the filter query parameter of List; a null filter there falls back to
        /// FilterAll.
        /// </summary>
        public const string FilterAll          = "all";
        public const string FilterSubscribed   = "subscribed";
        public const string FilterUnsubscribed = "unsubscribed";
        public const string FilterMine         = "mine";

        /// <summary>
        /// IsPrivate compares visibility with these strings using ordinal string equality, so
        /// server values must match exactly, including case.
        /// </summary>
        public const string VisibilityOpen    = "open";
        public const string VisibilityPrivate = "private";
        /// <summary>
        /// IsManual checks only for ModeManual, so any other value, or a missing one, counts as not
        /// manual.
        /// </summary>
        public const string ModeAuto   = "auto";
        public const string ModeManual = "manual";

        /// <summary>
        /// Flat mirror of one tournament object in the server JSON; fields keep the server's
        /// snake_case keys and are filled by ParseTournament.
        /// </summary>
        public sealed class Tournament
        {
            public int      id;
            public string   code;
            public string   name;
            public string   description;
            public string   visibility;
            public string   generation_mode;
            public string   period_kind;
            public bool     active;
            public bool     is_owner;
            public string   owner_name;
            public bool     subscribed;
            /// <summary>
            /// Null when the server sends no date, in which case IsHidden reports false.
            /// </summary>
            public DateTime? hidden_until;
            public string   invite_code;
            public int      prize_collectible_id;
            public string   prize_collectible_code;
            public string   prize_collectible_name;
            public string   prize_name;
            public string   prize_image_url;
            public string   gen_number_set;
            public string   gen_representation;
            public string   gen_logic;
            public int      gen_targeting_mode;
            /// <summary>
            /// These are nullable so that an absent or null bound stays distinct from 0;
            /// ReadNullableInt fills them and Draft.ToJson omits them while they are null.
            /// </summary>
            public int?     gen_min_source;
            public int?     gen_max_source;
            public int?     gen_min_target;
            public int?     gen_max_target;
            public int?     gen_level;
            /// <summary>
            /// ParseTournament passes 3 as the ReadInt default for this field, not 0.
            /// </summary>
            public int      gen_task_count;
            public int      current_competition_id;
            public DateTime? current_competition_ends_at;

            public bool IsPrivate => visibility == VisibilityPrivate;
            public bool IsManual  => generation_mode == ModeManual;
            /// <summary>
            /// True only while hidden_until lies in the future; the value is converted to UTC
            /// first, and ToUniversalTime treats a value whose Kind is Unspecified as local time.
            /// </summary>
            public bool IsHidden =>
                hidden_until.HasValue && hidden_until.Value.ToUniversalTime() > DateTime.UtcNow;
        }

        /// <summary>
        /// One competition in a tournament's history array, built by ParseDetail, which passes 3 as
        /// the default for games_total.
        /// </summary>
        public sealed class HistoryItem
        {
            public int      competition_id;
            public string   title;
            public string   period_key;
            public DateTime? starts_at;
            public DateTime? ends_at;
            public string   status;
            public int      solved;
            public int      games_total;
        }

        public sealed class Member
        {
            public int      app_player_id;
            public string   name;
            public bool     subscribed;
            /// <summary>
            /// These lists are initialised so they are never null on a directly constructed Member;
            /// ParseDetail replaces them with ReadIntList results, which are also never null.
            /// </summary>
            public List<int> completed_competition_ids = new List<int>();
            public List<int> started_competition_ids   = new List<int>();
        }

        /// <summary>
        /// Reply of Get. history is always a list, but members stays null unless the reply carries
        /// a members array, so null members and empty members mean different things.
        /// </summary>
        public sealed class Detail
        {
            public Tournament          tournament;
            public List<HistoryItem>    history = new List<HistoryItem>();
            public List<Member>         members;
        }

        public sealed class PrizeImage
        {
            public int     id;
            public string  code;
            public string  name;
            public string  image_url;
            public bool    owned;
            public bool    in_use;
        }

        /// <summary>
        /// Shared query suffix added to every tournament and prize-image path after '?' or '&amp;'.
        /// </summary>
        private static string Q() => CompetitionApi.QuerySuffix();
        /// <summary>
        /// Auth flag forwarded to every GServerAPIClient call in this class.
        /// </summary>
        private static bool Auth() => CompetitionApi.UseAuth();

        /// <summary>
        /// If the request fails, the callback gets a null list; a successful reply without an items
        /// array gives an empty list instead.
        /// </summary>
        public static IEnumerator List(string filter, Action<ApiResult, List<Tournament>> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Get(
                "/tournaments?filter=" + Uri.EscapeDataString(filter ?? FilterAll) + "&" + Q(),
                r => result = r, Auth());
            var list = Ok(result) ? ParseList(result.Body) : null;
            onComplete?.Invoke(result, list);
        }

        public static IEnumerator Get(int tournamentId, Action<ApiResult, Detail> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Get(
                "/tournaments/" + tournamentId + "?" + Q(),
                r => result = r, Auth());
            // ParseDetail can still return a Detail with a null tournament when the reply lacks a
            // tournament object.
            var detail = Ok(result) ? ParseDetail(result.Body) : null;
            onComplete?.Invoke(result, detail);
        }

        public static IEnumerator Subscribe(int tournamentId, Action<ApiResult, Tournament> onComplete)
        {
            // Subscribing sends an empty JSON object, and the reply is parsed as the updated
            // tournament.
            return PostTournament(
                "/tournaments/" + tournamentId + "/subscribe", "{}", onComplete);
        }

        public static IEnumerator Unsubscribe(int tournamentId, Action<ApiResult> onComplete)
        {
            // Delegates to CompetitionApi, so no Tournament is parsed and the callback receives
            // only the ApiResult.
            return CompetitionApi.UnsubscribeTournament(tournamentId, onComplete);
        }

        public static IEnumerator Hide(int tournamentId, int days, Action<ApiResult, Tournament> onComplete)
        {
            // days is written as a bare JSON number: days 7 gives {"days":7}.
            return PostTournament(
                "/tournaments/" + tournamentId + "/hide",
                "{\"days\":" + days + "}", onComplete);
        }

        public static IEnumerator Unhide(int tournamentId, Action<ApiResult, Tournament> onComplete)
        {
            return PostTournament(
                "/tournaments/" + tournamentId + "/unhide", "{}", onComplete);
        }

        public static IEnumerator Join(string code, Action<ApiResult, Tournament> onComplete)
        {
            // A null code is sent as an empty string, not omitted.
            var body = new Dictionary<string, object> { { "code", code ?? "" } };
            return PostTournament(
                "/tournaments/join", MyJsonUtil.ToJson(body), onComplete);
        }

        public static IEnumerator PreviewInvite(
            string code,
            Action<ApiResult, Tournament> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Get(
                "/tournaments/invite/" + Uri.EscapeDataString(code ?? "") + "?" + Q(),
                r => result = r, Auth());
            var parsed = Ok(result) ? ParseTournamentJson(result.Body) : null;
            onComplete?.Invoke(result, parsed);
        }

        public static IEnumerator Create(Draft draft, Action<ApiResult, Tournament> onComplete)
        {
            // draft must be non-null because ToJson is called on it directly; only its non-null
            // fields go into the body.
            return PostTournament("/tournaments", draft.ToJson(), onComplete);
        }

        public static IEnumerator Update(int tournamentId, Draft draft, Action<ApiResult, Tournament> onComplete)
        {
            ApiResult result = null;
            // PATCH with the same Draft serialisation as Create, so fields left null on the draft
            // are not included in the request.
            yield return GServerAPIClient.PatchJson(
                "/tournaments/" + tournamentId + "?" + Q(),
                draft.ToJson(),
                r => result = r, Auth());
            var parsed = Ok(result) ? ParseTournamentJson(result.Body) : null;
            onComplete?.Invoke(result, parsed);
        }

        public static IEnumerator Deactivate(int tournamentId, Action<ApiResult, Tournament> onComplete)
        {
            ApiResult result = null;
            // The delete is issued on the tournament path, but the reply body is still parsed as a
            // tournament when Ok accepts it.
            yield return GServerAPIClient.Delete(
                "/tournaments/" + tournamentId + "?" + Q(),
                r => result = r, Auth());
            var parsed = Ok(result) ? ParseTournamentJson(result.Body) : null;
            onComplete?.Invoke(result, parsed);
        }

        public static IEnumerator RegenerateInvite(
            int tournamentId,
            Action<ApiResult, Tournament> onComplete)
        {
            // Posts an empty object; the returned tournament carries whatever invite_code the
            // server sends back.
            return PostTournament(
                "/tournaments/" + tournamentId + "/invite-code", "{}", onComplete);
        }

        public static IEnumerator RemoveMember(int tournamentId, int appPlayerId, Action<ApiResult> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Delete(
                "/tournaments/" + tournamentId + "/members/" + appPlayerId + "?" + Q(),
                r => result = r, Auth());
            // The reply body is not parsed; the callback gets only the raw result.
            onComplete?.Invoke(result);
        }

        /// <summary>Ручные задания + продолжительность.</summary>
        public static IEnumerator CreateManualCompetition(
            int tournamentId,
            string title,
            int durationHours,
            IList<Game> games,
            Action<ApiResult> onComplete)
        {
            ApiResult result = null;
            // The body comes from BuildManualCompetitionBody, and the reply is passed back
            // unparsed.
            yield return GServerAPIClient.PostJson(
                "/tournaments/" + tournamentId + "/competitions?" + Q(),
                BuildManualCompetitionBody(title, durationHours, games),
                r => result = r, Auth());
            onComplete?.Invoke(result);
        }

        // ---- призовые картинки ----

        public static IEnumerator ListPrizeImages(
            Action<ApiResult, List<PrizeImage>> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Get(
                "/prize-images?" + Q(), r => result = r, Auth());
            // Same null-versus-empty rule as List: null means the request failed, and an empty
            // list means there were no items.
            var list = Ok(result) ? ParsePrizeImages(result.Body) : null;
            onComplete?.Invoke(result, list);
        }

        public static IEnumerator UploadPrizeImage(
            string name,
            byte[] imageBytes,
            Action<ApiResult, PrizeImage> onComplete)
        {
            var body = new Dictionary<string, object>
            {
                { "name", string.IsNullOrWhiteSpace(name) ? "Prize" : name.Trim() },
                { "data_base64", Convert.ToBase64String(imageBytes ?? Array.Empty<byte>()) }
            };
            ApiResult result = null;
            yield return GServerAPIClient.PostJson(
                "/prize-images?" + Q(),
                MyJsonUtil.ToJson(body),
                r => result = r, Auth());
            PrizeImage parsed = null;
            if (Ok(result))
            {
                // The reply is a single image object, so it goes straight to ParsePrizeImage
                // without an items wrapper.
                parsed = ParsePrizeImage(MyJsonUtil.FromJson(result.Body));
            }
            onComplete?.Invoke(result, parsed);
        }

        public static IEnumerator RenamePrizeImage(
            int imageId,
            string name,
            Action<ApiResult, PrizeImage> onComplete)
        {
            var body = new Dictionary<string, object>
            {
                { "name", string.IsNullOrWhiteSpace(name) ? "" : name.Trim() }
            };
            ApiResult result = null;
            yield return GServerAPIClient.PatchJson(
                "/prize-images/" + imageId + "?" + Q(),
                MyJsonUtil.ToJson(body),
                r => result = r, Auth());
            PrizeImage parsed = null;
            if (Ok(result))
            {
                parsed = ParsePrizeImage(MyJsonUtil.FromJson(result.Body));
            }
            onComplete?.Invoke(result, parsed);
        }

        public static IEnumerator DeletePrizeImage(int imageId, Action<ApiResult> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Delete(
                "/prize-images/" + imageId + "?" + Q(),
                r => result = r, Auth());
            // Only the raw result is reported; no image is parsed.
            onComplete?.Invoke(result);
        }

        /// <summary>
        /// Gates every parse step in this class: a null result, a failed one, or a successful one
        /// with an empty body all lead to a null parsed value, while the result itself is still
        /// passed on.
        /// </summary>
        private static bool Ok(ApiResult result)
            => result != null && result.Success && !string.IsNullOrEmpty(result.Body);

        /// <summary>
        /// Shared POST helper for endpoints that reply with a tournament; it appends '?' plus the
        /// suffix, so path must not already contain a query.
        /// </summary>
        private static IEnumerator PostTournament(
            string path,
            string body,
            Action<ApiResult, Tournament> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.PostJson(path + "?" + Q(), body, r => result = r, Auth());
            var tournament = Ok(result) ? ParseTournamentJson(result.Body) : null;
            onComplete?.Invoke(result, tournament);
        }

        // ---- ручные задания ----

        /// <summary>Сериализация для бэкенда. Значения по умолчанию не отсылаем.</summary>
        public static string BuildManualCompetitionBody(
            string title,
            int durationHours,
            IList<Game> games)
        {
            // The JSON is assembled by hand. For example, title "Cup", durationHours 0 and one
            // game give {"title":"Cup","duration_hours":1,"tasks":[{...}]}.
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"title\":").Append(MyJsonUtil.ToJson(title ?? ""));
            // Duration is clamped to at least one hour: 0 or -5 both become 1, while 24 stays 24.
            sb.Append(",\"duration_hours\":").Append(Math.Max(1, durationHours));
            sb.Append(",\"tasks\":[");
            // A null games list yields "tasks":[].
            if (games != null)
            {
                for (int i = 0; i < games.Count; i++)
                {
                    // Commas go by index here because every entry, even a null game, writes
                    // exactly one object.
                    if (i > 0) sb.Append(',');
                    AppendTaskJson(sb, games[i]);
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// t and s are always written, so a null game still gives {"t":[],"s":[]}; the other keys
        /// appear only when they differ from the defaults, so a missing key means the default.
        /// </summary>
        public static void AppendTaskJson(StringBuilder sb, Game game)
        {
            sb.Append('{');
            sb.Append("\"t\":");
            AppendRows(sb, game != null ? game.t : null);
            sb.Append(",\"s\":");
            AppendRows(sb, game != null ? game.s : null);
            // sol is written only when it has at least one row.
            if (game?.sol != null && game.sol.Length > 0)
            {
                sb.Append(",\"sol\":");
                AppendRows(sb, game.sol);
            }
            if (game != null && !game.IsDecimalRepresentation)
                sb.Append(",\"r\":").Append(MyJsonUtil.ToJson(game.RepresentationCode));
            if (game != null && !game.IsDefaultAllowedNumbers)
                sb.Append(",\"n\":").Append(MyJsonUtil.ToJson(game.AllowedNumbersCode));
            // The targeting mode is sent as the enum's integer value, and only when it is not
            // ValueAndPosition.
            if (game != null && game.TargetingModeResolved != Conf.TargetingMode.ValueAndPosition)
                sb.Append(",\"tm\":").Append((int)game.TargetingModeResolved);
            if (game != null && !game.IsDefaultGameLogic)
                sb.Append(",\"gl\":").Append(MyJsonUtil.ToJson(game.LogicCode));
            sb.Append('}');
        }

        /// <summary>
        /// Writes a JSON array of rows. For example, [[1,2,3,4], null, [], [5]] becomes
        /// [[1,2,3],[5]].
        /// </summary>
        private static void AppendRows(StringBuilder sb, int[][] rows)
        {
            sb.Append('[');
            if (rows != null)
            {
                bool first = true;
                foreach (var row in rows)
                {
                    // Null and empty rows are skipped, so the first flag decides where commas go;
                    // an index check would leave a stray leading comma after a skipped first row.
                    if (row == null || row.Length == 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('[');
                    // Only the first three values of each row are written, and the rest are
                    // dropped.
                    for (int j = 0; j < row.Length && j < 3; j++)
                    {
                        if (j > 0) sb.Append(',');
                        sb.Append(row[j]);
                    }
                    sb.Append(']');
                }
            }
            sb.Append(']');
        }

        /// <summary>
        /// Returns an empty list, never null, when the JSON is unreadable or has no items array;
        /// entries that are not objects are skipped.
        /// </summary>
        public static List<Tournament> ParseList(string json)
        {
            var res = new List<Tournament>();
            var d = MyJsonUtil.FromJson(json);
            if (d == null || !d.TryGetValue("items", out var raw) || !(raw is List<object> items))
                return res;
            foreach (var item in items)
            {
                if (item is Dictionary<string, object> row)
                    res.Add(ParseTournament(row));
            }
            return res;
        }

        /// <summary>
        /// Returns null when the body does not parse as a JSON object.
        /// </summary>
        public static Tournament ParseTournamentJson(string json)
        {
            var d = MyJsonUtil.FromJson(json);
            return d == null ? null : ParseTournament(d);
        }

        /// <summary>
        /// Missing numeric keys fall back to the defaults passed here: 0 for ids and the targeting
        /// mode, and 3 for gen_task_count. The range fields stay null when absent.
        /// </summary>
        public static Tournament ParseTournament(Dictionary<string, object> item)
        {
            if (item == null) return null;
            return new Tournament
            {
                id                        = CompetitionApi.ReadInt(item, "id", 0),
                code                      = CompetitionApi.ReadString(item, "code"),
                name                      = CompetitionApi.ReadString(item, "name"),
                description               = CompetitionApi.ReadString(item, "description"),
                visibility                = CompetitionApi.ReadString(item, "visibility"),
                generation_mode           = CompetitionApi.ReadString(item, "generation_mode"),
                period_kind               = CompetitionApi.ReadString(item, "period_kind"),
                active                    = CompetitionApi.ReadBool(item, "active"),
                is_owner                  = CompetitionApi.ReadBool(item, "is_owner"),
                owner_name                = CompetitionApi.ReadString(item, "owner_name"),
                subscribed                = CompetitionApi.ReadBool(item, "subscribed"),
                hidden_until              = CompetitionApi.ReadDateTime(item, "hidden_until"),
                invite_code               = CompetitionApi.ReadString(item, "invite_code"),
                prize_collectible_id      = CompetitionApi.ReadInt(item, "prize_collectible_id", 0),
                prize_collectible_code    = CompetitionApi.ReadString(item, "prize_collectible_code"),
                prize_collectible_name    = CompetitionApi.ReadString(item, "prize_collectible_name"),
                prize_name                = CompetitionApi.ReadString(item, "prize_name"),
                prize_image_url           = CompetitionApi.ReadString(item, "prize_image_url"),
                gen_number_set            = CompetitionApi.ReadString(item, "gen_number_set"),
                gen_representation        = CompetitionApi.ReadString(item, "gen_representation"),
                gen_logic                 = CompetitionApi.ReadString(item, "gen_logic"),
                gen_targeting_mode        = CompetitionApi.ReadInt(item, "gen_targeting_mode", 0),
                gen_min_source            = ReadNullableInt(item, "gen_min_source"),
                gen_max_source            = ReadNullableInt(item, "gen_max_source"),
                gen_min_target            = ReadNullableInt(item, "gen_min_target"),
                gen_max_target            = ReadNullableInt(item, "gen_max_target"),
                gen_level                 = ReadNullableInt(item, "gen_level"),
                gen_task_count            = CompetitionApi.ReadInt(item, "gen_task_count", 3),
                current_competition_id    = CompetitionApi.ReadInt(item, "current_competition_id", 0),
                current_competition_ends_at = CompetitionApi.ReadDateTime(item, "current_competition_ends_at")
            };
        }

        /// <summary>
        /// Returns null only when the JSON itself is unreadable; otherwise each section is filled
        /// when its key holds the expected shape.
        /// </summary>
        public static Detail ParseDetail(string json)
        {
            var d = MyJsonUtil.FromJson(json);
            if (d == null)
                return null;
            var detail = new Detail();
            if (d.TryGetValue("tournament", out var t) && t is Dictionary<string, object> tm)
                detail.tournament = ParseTournament(tm);
            // Non-object history entries are skipped and do not stop the loop.
            if (d.TryGetValue("history", out var h) && h is List<object> hl)
            {
                foreach (var item in hl)
                {
                    if (!(item is Dictionary<string, object> hm)) continue;
                    detail.history.Add(new HistoryItem
                    {
                        competition_id = CompetitionApi.ReadInt(hm, "competition_id", 0),
                        title          = CompetitionApi.ReadString(hm, "title"),
                        period_key     = CompetitionApi.ReadString(hm, "period_key"),
                        starts_at      = CompetitionApi.ReadDateTime(hm, "starts_at"),
                        ends_at        = CompetitionApi.ReadDateTime(hm, "ends_at"),
                        status         = CompetitionApi.ReadString(hm, "status"),
                        solved         = CompetitionApi.ReadInt(hm, "solved", 0),
                        games_total    = CompetitionApi.ReadInt(hm, "games_total", 3)
                    });
                }
            }

            // The members list is created only inside this branch, which keeps null for an absent
            // array apart from an empty one.
            if (d.TryGetValue("members", out var mh) && mh is List<object> ml)
            {
                detail.members = new List<Member>();
                foreach (var item in ml)
                {
                    if (!(item is Dictionary<string, object> mm)) continue;
                    detail.members.Add(new Member
                    {
                        app_player_id             = CompetitionApi.ReadInt(mm, "app_player_id", 0),
                        name                      = CompetitionApi.ReadString(mm, "name"),
                        subscribed                = CompetitionApi.ReadBool(mm, "subscribed"),
                        completed_competition_ids = ReadIntList(
                            mm, "completed_competition_ids"),
                        started_competition_ids   = ReadIntList(
                            mm, "started_competition_ids")
                    });
                }
            }
            return detail;
        }

        /// <summary>
        /// Follows the same items-array rule as ParseList.
        /// </summary>
        public static List<PrizeImage> ParsePrizeImages(string json)
        {
            var list = new List<PrizeImage>();
            var d = MyJsonUtil.FromJson(json);
            if (d == null || !d.TryGetValue("items", out var raw) || !(raw is List<object> items))
                return list;
            foreach (var item in items)
            {
                // A non-object entry becomes null through the cast, ParsePrizeImage returns null
                // for it, and it is dropped.
                var p = ParsePrizeImage(item as Dictionary<string, object>);
                if (p != null) list.Add(p);
            }
            return list;
        }

        private static PrizeImage ParsePrizeImage(Dictionary<string, object> d)
        {
            if (d == null)
                return null;
            return new PrizeImage
            {
                id         = CompetitionApi.ReadInt(d, "id", 0),
                code       = CompetitionApi.ReadString(d, "code"),
                name       = CompetitionApi.ReadString(d, "name"),
                image_url  = CompetitionApi.ReadString(d, "image_url"),
                owned      = CompetitionApi.ReadBool(d, "owned"),
                in_use     = CompetitionApi.ReadBool(d, "in_use")
            };
        }

        /// <summary>
        /// Tells absent and null apart from numbers: a missing key or a JSON null gives null, while
        /// a stored 0 gives 0.
        /// </summary>
        private static int? ReadNullableInt(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var raw) || raw == null)
                return null;
            return CompetitionApi.ReadInt(d, key, 0);
        }

        /// <summary>
        /// Builds a fresh list each time; a missing or non-array value gives an empty list.
        /// </summary>
        private static List<int> ReadIntList(Dictionary<string, object> d, string key)
        {
            var list = new List<int>();
            if (d == null || !d.TryGetValue(key, out var raw) || !(raw is List<object> items))
                return list;
            foreach (var item in items)
            {
                try
                {
                    // Convert.ToInt32 turns a null element into 0. Elements it cannot convert
                    // throw, are caught, and are left out silently.
                    list.Add(Convert.ToInt32(item));
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>Поля для create/update турнира.</summary>
        public sealed class Draft
        {
            /// <summary>
            /// Request body fields for Create and Update; ToJson omits every field that is null, so
            /// a Draft can carry a partial update.
            /// </summary>
            public string name;
            public string description;
            public string visibility;
            public string generation_mode;
            public string period_kind;
            public int?   prize_collectible_id;
            public string prize_name;
            public string gen_number_set;
            public string gen_representation;
            public string gen_logic;
            public int?   gen_targeting_mode;
            public int?   gen_min_source;
            public int?   gen_max_source;
            public int?   gen_min_target;
            public int?   gen_max_target;
            public int?   gen_level;
            public int?   gen_task_count;
            /// <summary>
            /// From never sets active, so it is sent only when a caller assigns it explicitly.
            /// </summary>
            public bool?  active;

            public static Draft From(Tournament t)
            {
                if (t == null) return new Draft();
                // A prize_collectible_id of 0 or below becomes null, so the key is omitted.
                // gen_targeting_mode and gen_task_count are plain ints on Tournament, so they are
                // always copied and always sent.
                return new Draft
                {
                    name                 = t.name,
                    description          = t.description,
                    visibility           = t.visibility,
                    generation_mode      = t.generation_mode,
                    period_kind          = t.period_kind,
                    prize_collectible_id = t.prize_collectible_id > 0
                                           ? (int?)t.prize_collectible_id
                                           : null,
                    prize_name           = t.prize_name,
                    gen_number_set       = t.gen_number_set,
                    gen_representation   = t.gen_representation,
                    gen_logic            = t.gen_logic,
                    gen_targeting_mode   = t.gen_targeting_mode,
                    gen_min_source       = t.gen_min_source,
                    gen_max_source       = t.gen_max_source,
                    gen_min_target       = t.gen_min_target,
                    gen_max_target       = t.gen_max_target,
                    gen_level            = t.gen_level,
                    gen_task_count       = t.gen_task_count
                };
            }

            public string ToJson()
            {
                var d = new Dictionary<string, object>();
                Put(d, "name", name);
                Put(d, "description", description);
                Put(d, "visibility", visibility);
                Put(d, "generation_mode", generation_mode);
                Put(d, "period_kind", period_kind);
                Put(d, "prize_collectible_id", prize_collectible_id);
                Put(d, "prize_name", prize_name);
                Put(d, "gen_number_set", gen_number_set);
                Put(d, "gen_representation", gen_representation);
                Put(d, "gen_logic", gen_logic);
                Put(d, "gen_targeting_mode", gen_targeting_mode);
                Put(d, "gen_min_source", gen_min_source);
                Put(d, "gen_max_source", gen_max_source);
                Put(d, "gen_min_target", gen_min_target);
                Put(d, "gen_max_target", gen_max_target);
                Put(d, "gen_level", gen_level);
                Put(d, "gen_task_count", gen_task_count);
                // active is handled inline because it is a bool and the Put overloads only take
                // strings and ints.
                if (active.HasValue) d["active"] = active.Value;
                return MyJsonUtil.ToJson(d);
            }

            /// <summary>
            /// Only null strings are omitted; an empty string is still sent, for example to clear a
            /// description.
            /// </summary>
            private static void Put(Dictionary<string, object> d, string key, string value)
            {
                if (value != null) d[key] = value;
            }
            private static void Put(Dictionary<string, object> d, string key, int? value)
            {
                if (value.HasValue) d[key] = value.Value;
            }
        }
    }
}
