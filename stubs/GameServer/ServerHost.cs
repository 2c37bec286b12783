// The game server stand-in (stubs/GameServer): a plain, in-memory replacement for ArCoTet's backend, which is
// not in the repo. It listens on loopback only and answers the endpoints that the game's client code calls (the Map
// calls list them) from state that the requests build. Its e-mails (verification and reset tokens) go to the console;
// the licence always answers the Free tier.
//
// BaseUrl = http://127.0.0.1:N/api/v1; route paths are relative to it. Prize images are served outside the API, at
// http://127.0.0.1:N/static/collectibles/{code}.png. The caller is the account of the bearer token (Authorization:
// Bearer) or, when none is sent, the anonymous player named by ?installation_id=. One login per account: a new login
// takes the older sessions over (401 "SESSION_TAKEN_OVER"). Errors are {"detail": "<text>"}, or for field checks
// FastAPI's 422 {"detail":[{"type","loc":["body",field],"msg"}]}. Times are ISO UTC "yyyy-MM-ddTHH:mm:ssZ".
// An auto tournament gets one round a period (2026-05-14, 2026-W20, 2026-05, 2026-Q2, 2026) with gen_task_count tasks
// from the game's own generator; a manual round starts when its owner adds it.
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
using Assets.Scripts.App;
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

        /// <summary>The e-mails sent so far (verify and reset tokens).</summary>
        public IReadOnlyList<Mail> Outbox
        {
            get { lock (gate) return outbox.ToArray(); }
        }

        ServerHost()
        {
            MapAccounts();
            MapTournaments();
            Map("GET", "health", r => new JObject { ["status"] = "ok" });
            Map("GET", "license/state", License);
            Map("POST", "url-shorts", CreateShort);
            Map("GET", "url-shorts/{id}", GetShort);
            Map("POST", "games/archive/solve", ArchiveSolve);
            Map("GET", "game-lists/{id}", r => gameLists.TryGetValue(r["id"], out var list) ? list : throw Fail(404, "Game list not found"));
        }

        /// <summary>Starts the stand-in on 127.0.0.1:port (0 = a free port).</summary>
        public static ServerHost Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var host = new ServerHost { Port = port, BaseUrl = "http://127.0.0.1:" + port + "/api/v1" };
            host.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            host.listener.Start();
            Task.Run(host.AcceptLoop);
            return host;
        }

        /// <summary>Publishes a hosted game list (the JSON a ?gl= link names) and returns its id.</summary>
        public string PublishGameList(string listJson)
        {
            var list = JsonConvert.DeserializeObject<JObject>(listJson, ReadSettings);
            lock (gate)
            {
                string id = NewCode(10);
                gameLists[id] = list;
                return id;
            }
        }

        public void Stop()
        {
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

            public int Id(string name) => int.Parse(Args[name]);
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
                if (path.StartsWith(ImagePrefix, StringComparison.Ordinal))
                {
                    lock (gate) bytes = collectibles.FirstOrDefault(c => c.ImageUrl == path)?.Data ?? throw Fail(404, "Image not found");
                    type = "application/octet-stream";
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
            foreach (var route in routes)
            {
                var args = route.Method == request.HttpMethod ? Match(route.Parts, parts) : null;
                if (args == null) continue;
                string auth = request.Headers["Authorization"];
                var req = new Req
                {
                    Args = args,
                    Query = request.QueryString,
                    Body = string.IsNullOrWhiteSpace(text) ? new JObject() : JsonConvert.DeserializeObject<JObject>(text, ReadSettings),
                    Bearer = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null
                };
                lock (gate) return route.Handler(req);
            }
            throw Fail(404, "Not Found");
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

        static ApiException Invalid(string field, string type, string msg) => new ApiException
        {
            Status = 422,
            Detail = new JArray(new JObject { ["type"] = type, ["loc"] = new JArray("body", field), ["msg"] = msg })
        };

        static ApiException TooShort(string field, int min) =>
            Invalid(field, "string_too_short", "String should have at least " + min + " characters");

        static Reply Created(JToken body) => new Reply { Status = 201, Body = body };

        static JObject Message(string text) => new JObject { ["message"] = text };

        static JToken Iso(DateTime? time) =>
            time.HasValue ? time.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : JValue.CreateNull();

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        static string NewCode(int length) => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);

        int NextId() => ++lastId;

        // ---- licence: always the Free tier, with the features the game's own table gives it ----

        static object License(Req r) => new JObject
        {
            ["tier"] = FeatureCodes.TierCode(LicenseTier.Free),
            ["license_code"] = null,
            ["next_tier"] = null,
            ["valid_until"] = null,
            ["server_time"] = Iso(DateTime.UtcNow),
            ["features"] = JObject.FromObject(LicenseState.ForTier(LicenseTier.Free, null, null, DateTime.UtcNow).Features)
        };

        // ---- short links ----

        object CreateShort(Req r)
        {
            string target = (string)r.Body["target"];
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
            public int Best = -1;
            public int Plays;
            public long Sum;
        }

        object ArchiveSolve(Req r)
        {
            string gameId = (string)r.Body["game_id"];
            int value = (int)r.Body["solution_value"];
            if (!archive.TryGetValue(gameId, out var entry)) archive[gameId] = entry = new ArchiveEntry();
            bool updated = value > entry.Best;
            if (updated) entry.Best = value;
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
