// The game server stand-in (stubs/GameServer): a plain, in-memory replacement for ArCoTet's backend, which is
// not in the repo. It listens on loopback only and answers the endpoints that the game's client code calls, from
// state that the requests build. No persistence, no real crypto beyond random tokens. The licence always refuses.
//
// BaseUrl = http://127.0.0.1:N/api/v1; every path below is relative to it and accepts ?app=arcotet (the sync
// store is per app). Images are served outside the API at http://127.0.0.1:N{image_url}.
// Auth: "bearer" = Authorization: Bearer <access_token>; "player" = bearer if sent, else ?installation_id=<id> of
// a registered anonymous player; "none" = neither is read. Errors are {"detail": "<text>"}, or for field checks
// FastAPI's 422 {"detail":[{"type","loc":["body",field],"msg"}]} (type "string_too_short" for username/password).
// Bearer errors: 401 "Not authenticated" (none sent), 401 "Invalid or expired token", 401 "SESSION_TAKEN_OVER"
// (the account logged in again elsewhere: one login per account). Times are ISO UTC "yyyy-MM-ddTHH:mm:ssZ".
//
// GET    /health                          none    -> {status:"ok", server_time}                (connectivity probe)
// GET    /license/state                   none    -> {tier:"free", license_code:null, next_tier:null,
//                                                     valid_until:null, server_time, features{code: 0|1}}
//                                                     Free features 1, every paid feature 0 (always refuses)
// POST   /auth/register                   none    {username, email, password} -> 201 {message, id}; 422 short
//                                                     username(<3)/password(<8)/bad email; 400 "Username already
//                                                     taken" | "Email already registered"; mails a verify token
// POST   /auth/verify-email               none    {token} -> {message}; 400 "Invalid or expired token"
//                                                     (also confirms a pending_email; 400 "Email already registered")
// POST   /auth/resend-verification        none    {email} -> {message} (mails a new token if unverified/pending)
// POST   /auth/forgot-password            none    {email} -> {message} (mails a reset token if the account exists)
// POST   /auth/login                      none    {login (username or e-mail), password, device_id, app} ->
//                                                     {access_token, refresh_token, token_type:"bearer"};
//                                                     401 "Incorrect login or password"; 403 "EMAIL_NOT_VERIFIED";
//                                                     takes over every other session of the account
// POST   /auth/refresh                    none    {refresh_token, device_id, app} -> {access_token, refresh_token,
//                                                     token_type} (rotated); 401 "Invalid refresh token";
//                                                     401 "SESSION_TAKEN_OVER"
// POST   /auth/logout                     none    {refresh_token} -> {message}
// GET    /users/me                        bearer  -> Profile {id, username, email, pending_email, email_verified,
//                                                     auth_provider:"local", terms_version, terms_accepted_at,
//                                                     newsletter_opt_in}
// PATCH  /users/me                        bearer  {username?, email?} -> Profile; a new e-mail goes to pending_email
//                                                     and gets a verify token; 422/400 as in register
// DELETE /users/me                        bearer  -> {message}
// POST   /users/me/password               bearer  {current_password, new_password} -> {message};
//                                                     400 "Invalid current password"; 422 new_password < 8
// POST   /users/me/accept-terms           bearer  {terms_version, newsletter_opt_in} -> Profile
// POST   /users/me/sync?app=              bearer  {since_version, device_id, ops[{op_id, kind, changed_at?, node_id?,
//                                                     parent_id?, name?, is_folder?, content?, key?, value?, delta?}]}
//                                                     kinds upsert_node|delete_node|set_setting|add_score ->
//                                                     {version, nodes[{node_id, parent_id, name, is_folder, content,
//                                                     deleted, changed_at, version}], settings[{key, value, changed_at,
//                                                     version}], applied, total_score, session_taken_over}.
//                                                     since_version 0 = snapshot (live nodes), else changes after it.
//                                                     A taken-over session's ops are still applied; its answer has
//                                                     session_taken_over true and no nodes/settings.
// POST   /anonymous/register              none    {installation_id, short_name} -> Anon {installation_id,
//                                                     short_name, long_name ("<short>#<4 digits>"), total_score,
//                                                     last_activity_at}; registers or renames; 422 bad short_name
// GET    /anonymous/me?installation_id=   none    -> Anon; 404 "Anonymous player not found" (unknown or merged)
// PUT    /anonymous/me/score              none    {installation_id, total_score} -> Anon; 404 as above
// POST   /anonymous/merge                 bearer  {installation_id} -> {game_settings (JSON text), user_games (JSON
//                                                     text), total_score, updated_at, local_import_done}; moves score,
//                                                     awards, memberships and progress into the account; 404 as above
// POST   /url-shorts                      none    {target} (query text, a leading '?' dropped) -> 201 {short_id,
//                                                     target}
// GET    /url-shorts/{short_id}           none    -> {short_id, target}; 404 "Short link not found"
// POST   /games/archive/solve             none    {game_id, task{t,s}, solution{sol}, solution_value} -> {game_id,
//                                                     game_value (best solution_value), play_count,
//                                                     avg_solution_value, updated (new best)}
// GET    /game-lists/{id}                 none    -> the hosted GameList JSON as published (ServerHost.PublishGameList);
//                                                     404 "Game list not found"
// GET    /tournaments?filter=all|subscribed|unsubscribed|mine      player -> {items:[Tournament]}, newest first
// POST   /tournaments                     bearer  Draft -> 201 Tournament; 401 "Login required" for anonymous;
//                                                     400 "prize name is required"; 409 "prize name already used"
// POST   /tournaments/join                player  {code} (invite code of a private one, or code of an open one) ->
//                                                     Tournament (now a subscribed member); 404 "Tournament not found"
// GET    /tournaments/invite/{code}       player  -> Tournament (preview, nothing changes); 404 as above
// GET    /tournaments/{id}                player  -> {tournament, history[{competition_id, title, period_key,
//                                                     starts_at, ends_at, status (open|in_progress|completed|cancelled|
//                                                     missed, for the caller), solved, games_total}], members (owner
//                                                     only)[{app_player_id, name, subscribed,
//                                                     completed_competition_ids[], started_competition_ids[]}]}
// PATCH  /tournaments/{id}                bearer  Draft (fields sent are changed; {"active":true} reactivates) ->
//                                                     Tournament; 403 "Only the owner can do this"
// DELETE /tournaments/{id}                bearer  -> Tournament (deactivated); owner only
// POST   /tournaments/{id}/subscribe      player  {} -> Tournament; 409 "Tournament is not active"
// POST   /tournaments/{id}/unsubscribe    player  {} -> Tournament
// POST   /tournaments/{id}/hide           player  {days 1..365} -> Tournament (hidden_until set; its rounds leave the
//                                                     active list until then)
// POST   /tournaments/{id}/unhide         player  {} -> Tournament
// POST   /tournaments/{id}/invite-code    bearer  {} -> Tournament with a new invite_code; owner only
// DELETE /tournaments/{id}/members/{app_player_id}   bearer -> {message}; owner only; 400 for the owner himself
// POST   /tournaments/{id}/competitions   bearer  {title, duration_hours 1..720, tasks[1..20 {t, s, sol?, r?, n?, tm?}]}
//                                                     -> 201 {id, tournament_id, title, period_key, starts_at,
//                                                     ends_at, games_total}; owner only; 409 unless manual and active
// GET    /competitions/active             player  -> {items:[{id, tournament_id, next_seq, games_total,
//                                                     tournament_name, title, period_kind, period_key,
//                                                     prize_collectible_code, prize_image_url, starts_at, ends_at,
//                                                     started_at}]}: running rounds of subscribed, active, unhidden
//                                                     tournaments, completed ones included (next_seq > games_total),
//                                                     cancelled ones left out
// POST   /competitions/{id}/start         player  {} -> {competition_id, game:{seq, task}, tournament_name,
//                                                     period_key, games_total}; the first unsolved task
// POST   /competitions/{id}/solve         player  {seq, sol} -> {competition_id, completed, next_game:{seq, task}|null,
//                                                     next_seq, solved_seq, games_total, tournament_name, period_key,
//                                                     awarded_collectible_code, awarded_quantity}; 409 "Expected seq N"
//                                                     / "Competition not started"; the last task grants the prize
// POST   /competitions/{id}/cancel        player  {} -> {competition_id, status:"cancelled"} (the caller gives up)
//        start/solve/cancel: 404 "Competition not found", 403 "Subscribe to the tournament first",
//        409 "Competition has ended" | "Competition was cancelled" | "Competition already completed"
// GET    /prize-images                    player  -> {items:[PrizeImage {id, code, name, image_url, owned, in_use}]}
// POST   /prize-images                    bearer  {name, data_base64} -> 201 PrizeImage; 413 over 512 KB
// PATCH  /prize-images/{id}               bearer  {name} -> PrizeImage; owner only
// DELETE /prize-images/{id}               bearer  -> {message}; owner only; 409 "Image is in use"
// GET    /collectibles/me                 player  -> {items:[{id, code, name, rating, image_url, quantity,
//                                                     last_granted_at, sources[{tournament_id, tournament_name,
//                                                     prize_name, quantity, last_granted_at}]}]}
// GET    {host}/static/collectibles/{code}.png          none -> the uploaded image bytes
//
// Draft = {name, description, visibility open|private, generation_mode auto|manual, period_kind daily|weekly|
// monthly|quarterly|yearly (manual: stored as "once"), prize_collectible_id (a prize image id), prize_name,
// gen_number_set, gen_representation, gen_logic, gen_targeting_mode 0..2, gen_min_source, gen_max_source,
// gen_min_target, gen_max_target, gen_level 1..10, gen_task_count 1..10, active}.
// Tournament = Draft fields + {id, code, active, is_owner, owner_name, subscribed, hidden_until, invite_code (owner
// only), prize_collectible_code, prize_collectible_name, prize_image_url, current_competition_id (0 = none),
// current_competition_ends_at}. An auto tournament gets one round per period (its key: 2026-05-14, 2026-W20,
// 2026-05, 2026-Q2, 2026) with gen_task_count tasks from RoundGenerator; a manual round starts when it is added.
// RoundGenerator's default is the game's own generator, GameLogic.Generate (this stand-in references the game's
// assembly for it), called with the tournament's gen_* settings: every task it makes is solvable by the game's rule.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArCoTet.GameServer
{
    /// <summary>One "e-mail" the stand-in sent: its console line and the outbox entry tests read.</summary>
    public sealed class Mail
    {
        public string To;
        public string Kind;
        public string Token;
    }

    /// <summary>The game server stand-in, started in-process by tests or by Program.</summary>
    public sealed partial class ServerHost : IDisposable
    {
        const string ApiPrefix = "/api/v1/";
        const string ImagePrefix = "/static/collectibles/";
        static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly List<Route> routes = new List<Route>();
        readonly List<Mail> outbox = new List<Mail>();
        readonly Random random = new Random();
        readonly Dictionary<string, string> shorts = new Dictionary<string, string>();
        readonly Dictionary<string, ArchiveEntry> archive = new Dictionary<string, ArchiveEntry>();
        readonly Dictionary<string, JObject> gameLists = new Dictionary<string, JObject>();
        int lastId;

        /// <summary>http://127.0.0.1:N/api/v1</summary>
        public string BaseUrl { get; private set; }
        public int Port { get; private set; }
        public TimeSpan AccessTokenLifetime { get; set; }
        public bool LogRequests { get; set; }

        /// <summary>Makes the tasks of an auto tournament's round from the tournament's fields (gen_number_set,
        /// gen_representation, gen_logic, gen_targeting_mode, gen_min/max_source, gen_min/max_target, gen_level,
        /// gen_task_count); each task is a game JSON object ({t, s, r?, n?, tm?, gl?}). Null = the game's generator.</summary>
        public Func<JObject, IList<JObject>> RoundGenerator { get; set; }

        /// <summary>The e-mails sent so far (verify and reset tokens).</summary>
        public IReadOnlyList<Mail> Outbox
        {
            get { lock (gate) return outbox.ToArray(); }
        }

        ServerHost()
        {
            MapAccounts();
            MapTournaments();
            Map("GET", "health", r => new JObject { ["status"] = "ok", ["server_time"] = Iso(DateTime.UtcNow) });
            Map("GET", "license/state", LicenseState);
            Map("POST", "url-shorts", CreateShort);
            Map("GET", "url-shorts/{id}", GetShort);
            Map("POST", "games/archive/solve", ArchiveSolve);
            Map("GET", "game-lists/{id}", r => gameLists.TryGetValue(r["id"], out var list) ? list : throw Fail(404, "Game list not found"));
        }

        /// <summary>Starts the stand-in on 127.0.0.1:port (0 = a free port).</summary>
        public static ServerHost Start(int port = 0, int accessTokenSeconds = 900)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var host = new ServerHost { Port = port, AccessTokenLifetime = TimeSpan.FromSeconds(accessTokenSeconds) };
            host.BaseUrl = "http://127.0.0.1:" + port + "/api/v1";
            host.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            host.listener.Start();
            Task.Run(host.AcceptLoop);
            return host;
        }

        /// <summary>Publishes a hosted game list (the JSON a ?gl= link names) and returns its id.</summary>
        public string PublishGameList(string listJson)
        {
            var list = JsonConvert.DeserializeObject<JObject>(listJson, ReadSettings) ?? throw new ArgumentException("not a JSON object");
            lock (gate)
            {
                string id = NewCode(10);
                gameLists[id] = list;
                return id;
            }
        }

        public void Stop()
        {
            if (!listener.IsListening) return;
            listener.Stop();
            listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        // ---- HTTP plumbing ----

        sealed class Route
        {
            public string Method;
            public string[] Parts;
            public Func<Req, object> Handler;
        }

        sealed class Req
        {
            public Dictionary<string, string> Args;
            public NameValueCollection Query;
            public JObject Body;
            public string Bearer;

            public string this[string name] => Args[name];

            public int Id(string name) => int.TryParse(Args[name], out var id) ? id : throw Fail(404, "Not Found");

            public string App => string.IsNullOrEmpty(Query["app"]) ? "arcotet" : Query["app"];
        }

        sealed class Reply
        {
            public int Status;
            public JToken Body;
        }

        sealed class ApiException : Exception
        {
            public int Status;
            public JToken Detail;
        }

        void Map(string method, string pattern, Func<Req, object> handler)
        {
            routes.Add(new Route { Method = method, Parts = pattern.Split('/'), Handler = handler });
        }

        async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        async Task Serve(HttpListenerContext ctx)
        {
            int status = 200;
            string type = "application/json";
            byte[] bytes;
            try
            {
                string text;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    text = await reader.ReadToEndAsync();
                string path = ctx.Request.Url.AbsolutePath;
                if (ctx.Request.HttpMethod == "GET" && path.StartsWith(ImagePrefix, StringComparison.Ordinal))
                {
                    bytes = ImageBytes(path.Substring(ImagePrefix.Length), out type);
                }
                else
                {
                    object result = Dispatch(ctx.Request, path, text);
                    var reply = result as Reply ?? new Reply { Status = 200, Body = (JToken)result };
                    status = reply.Status;
                    bytes = Encoding.UTF8.GetBytes(reply.Body.ToString(Formatting.None));
                }
            }
            catch (Exception e)
            {
                var api = e as ApiException ?? new ApiException { Status = 500, Detail = e.Message };
                status = api.Status;
                type = "application/json";
                bytes = Encoding.UTF8.GetBytes(new JObject { ["detail"] = api.Detail }.ToString(Formatting.None));
            }
            if (LogRequests) Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status);
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        object Dispatch(HttpListenerRequest request, string path, string text)
        {
            if (!path.StartsWith(ApiPrefix, StringComparison.Ordinal)) throw Fail(404, "Not Found");
            string[] parts = path.Substring(ApiPrefix.Length).Trim('/').Split('/');
            bool pathKnown = false;
            foreach (var route in routes)
            {
                var args = Match(route.Parts, parts);
                if (args == null) continue;
                pathKnown = true;
                if (route.Method != request.HttpMethod) continue;
                JObject body;
                try
                {
                    body = string.IsNullOrWhiteSpace(text) ? new JObject() : JsonConvert.DeserializeObject<JObject>(text, ReadSettings);
                }
                catch (JsonException)
                {
                    throw Invalid(null, "json_invalid", "JSON decode error");
                }
                string auth = request.Headers["Authorization"];
                var req = new Req
                {
                    Args = args,
                    Query = request.QueryString,
                    Body = body ?? new JObject(),
                    Bearer = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null
                };
                lock (gate) return route.Handler(req);
            }
            throw pathKnown ? Fail(405, "Method Not Allowed") : Fail(404, "Not Found");
        }

        static Dictionary<string, string> Match(string[] pattern, string[] parts)
        {
            if (pattern.Length != parts.Length) return null;
            var args = new Dictionary<string, string>();
            for (int i = 0; i < parts.Length; i++)
            {
                if (pattern[i].StartsWith("{")) args[pattern[i].Trim('{', '}')] = Uri.UnescapeDataString(parts[i]);
                else if (pattern[i] != parts[i]) return null;
            }
            return args;
        }

        // ---- small helpers ----

        static ApiException Fail(int status, string detail) => new ApiException { Status = status, Detail = detail };

        static ApiException Invalid(string field, string type, string msg)
        {
            var loc = field == null ? new JArray("body") : new JArray("body", field);
            return new ApiException { Status = 422, Detail = new JArray(new JObject { ["type"] = type, ["loc"] = loc, ["msg"] = msg }) };
        }

        static ApiException TooShort(string field, int min) =>
            Invalid(field, "string_too_short", "String should have at least " + min + " characters");

        static Reply Created(JToken body) => new Reply { Status = 201, Body = body };

        static JObject Message(string text) => new JObject { ["message"] = text };

        static JToken Iso(DateTime? time) =>
            time.HasValue ? time.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : JValue.CreateNull();

        static string Str(JObject o, string key)
        {
            var v = o?[key];
            if (v == null || v.Type == JTokenType.Null) return null;
            return v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);
        }

        static long? Long(JObject o, string key)
        {
            var v = o?[key];
            if (v == null || v.Type == JTokenType.Null) return null;
            if (v.Type == JTokenType.Integer) return (long)v;
            if (v.Type == JTokenType.Float && (double)v == Math.Floor((double)v)) return (long)(double)v;
            if (v.Type == JTokenType.String && long.TryParse((string)v, out var parsed)) return parsed;
            throw Invalid(key, "int_parsing", "Input should be a valid integer");
        }

        static int? Int(JObject o, string key)
        {
            long? v = Long(o, key);
            if (v.HasValue && (v < int.MinValue || v > int.MaxValue)) throw Invalid(key, "int_parsing", "Input should be a valid integer");
            return (int?)v;
        }

        static bool? Bool(JObject o, string key)
        {
            var v = o?[key];
            if (v == null || v.Type == JTokenType.Null) return null;
            if (v.Type == JTokenType.Boolean) return (bool)v;
            if (v.Type == JTokenType.Integer) return (long)v != 0;
            throw Invalid(key, "bool_parsing", "Input should be a valid boolean");
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        static string NewCode(int length) => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);

        int NextId() => ++lastId;

        // ---- licence: always the Free tier ----

        static readonly string[] FreeFeatures = { "share_clipboard", "competitions", "tournament_create", "prize_image_upload" };
        static readonly string[] PaidFeatures =
        {
            "number_sets_extended", "offline_play", "editor", "saving_area", "share_with_solution", "qr_code",
            "share_link_format", "targeting_modes", "multiple_targets", "value_limits", "game_lists", "show_solution"
        };

        object LicenseState(Req r)
        {
            var features = new JObject();
            foreach (var code in FreeFeatures) features[code] = 1;
            foreach (var code in PaidFeatures) features[code] = 0;
            return new JObject
            {
                ["tier"] = "free",
                ["license_code"] = null,
                ["next_tier"] = null,
                ["valid_until"] = null,
                ["server_time"] = Iso(DateTime.UtcNow),
                ["features"] = features
            };
        }

        // ---- short links ----

        object CreateShort(Req r)
        {
            string target = (Str(r.Body, "target") ?? "").Trim().TrimStart('?');
            if (target.Length == 0) throw Invalid("target", "missing", "target is required");
            string id = shorts.FirstOrDefault(kv => kv.Value == target).Key;
            if (id == null)
            {
                id = NewCode(8);
                shorts[id] = target;
            }
            return Created(new JObject { ["short_id"] = id, ["target"] = target });
        }

        object GetShort(Req r)
        {
            if (!shorts.TryGetValue(r["id"], out var target)) throw Fail(404, "Short link not found");
            return new JObject { ["short_id"] = r["id"], ["target"] = target };
        }

        // ---- solved-game archive ----

        sealed class ArchiveEntry
        {
            public JToken Task;
            public JToken Solution;
            public int Best;
            public int Plays;
            public long Sum;
        }

        object ArchiveSolve(Req r)
        {
            string gameId = (Str(r.Body, "game_id") ?? "").Trim();
            if (gameId.Length == 0) throw Invalid("game_id", "missing", "game_id is required");
            var task = r.Body["task"] as JObject;
            if (!(task?["t"] is JArray) || !(task["s"] is JArray)) throw Invalid("task", "value_error", "task needs t and s arrays");
            var solution = r.Body["solution"] as JObject;
            if (!(solution?["sol"] is JArray)) throw Invalid("solution", "value_error", "solution needs a sol array");
            int value = Math.Max(0, Int(r.Body, "solution_value") ?? 0);
            if (!archive.TryGetValue(gameId, out var entry)) archive[gameId] = entry = new ArchiveEntry { Task = task, Best = -1 };
            bool updated = value > entry.Best;
            if (updated)
            {
                entry.Best = value;
                entry.Solution = solution;
            }
            entry.Plays++;
            entry.Sum += value;
            return new JObject
            {
                ["game_id"] = gameId,
                ["game_value"] = entry.Best,
                ["play_count"] = entry.Plays,
                ["avg_solution_value"] = (double)entry.Sum / entry.Plays,
                ["updated"] = updated
            };
        }
    }
}
