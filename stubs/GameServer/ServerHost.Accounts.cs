// The game server stand-in: accounts, sessions (one login per account), anonymous players and the user sync store.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArCoTet.GameServer
{
    public sealed partial class ServerHost
    {
        sealed class User
        {
            public int Id;
            public string Username;
            public string Email;
            public string PendingEmail;
            public string Password;
            public bool EmailVerified;
            public string TermsVersion;
            public DateTime? TermsAcceptedAt;
            public bool Newsletter;
            public Player Player;
        }

        sealed class Session
        {
            public User User;
            public string DeviceId;
            public string RefreshToken;
            public bool TakenOver;
            public bool Closed;
        }

        sealed class AccessToken
        {
            public Session Session;
            public DateTime Expires;
        }

        sealed class MailToken
        {
            public User User;
            public string Kind;
            public string Email;
            public DateTime Expires;
        }

        /// <summary>Who plays: an account's player or a registered anonymous installation.</summary>
        sealed class Player
        {
            public int Id;
            public User User;
            public string InstallationId;
            public string ShortName;
            public string LongName;
            public long Score;
            public DateTime LastActivity;

            public string Name => User != null ? User.Username : LongName;
        }

        sealed class SyncStore
        {
            public long Version;
            public long Score;
            public DateTime UpdatedAt = DateTime.UtcNow;
            public readonly Dictionary<string, JObject> Nodes = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Settings = new Dictionary<string, JObject>();
            public readonly HashSet<string> OpIds = new HashSet<string>();
        }

        readonly List<User> users = new List<User>();
        readonly List<Session> sessions = new List<Session>();
        readonly Dictionary<string, AccessToken> accessTokens = new Dictionary<string, AccessToken>();
        readonly Dictionary<string, MailToken> mailTokens = new Dictionary<string, MailToken>();
        readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
        readonly Dictionary<string, Player> anonymous = new Dictionary<string, Player>();
        readonly Dictionary<string, SyncStore> stores = new Dictionary<string, SyncStore>();

        /// <summary>Lets every access token issued so far expire now (the next call answers 401).</summary>
        public void ExpireAccessTokens()
        {
            lock (gate)
            {
                foreach (var token in accessTokens.Values) token.Expires = DateTime.MinValue;
            }
        }

        void MapAccounts()
        {
            Map("POST", "auth/register", Register);
            Map("POST", "auth/verify-email", VerifyEmail);
            Map("POST", "auth/resend-verification", ResendVerification);
            Map("POST", "auth/forgot-password", ForgotPassword);
            Map("POST", "auth/login", Login);
            Map("POST", "auth/refresh", Refresh);
            Map("POST", "auth/logout", Logout);
            Map("GET", "users/me", r => Profile(Me(r)));
            Map("PATCH", "users/me", UpdateMe);
            Map("DELETE", "users/me", DeleteMe);
            Map("POST", "users/me/password", ChangePassword);
            Map("POST", "users/me/accept-terms", AcceptTerms);
            Map("POST", "users/me/sync", Sync);
            Map("POST", "anonymous/register", AnonymousRegister);
            Map("GET", "anonymous/me", r => Anon(FindAnonymous(r.Query["installation_id"])));
            Map("PUT", "anonymous/me/score", AnonymousScore);
            Map("POST", "anonymous/merge", AnonymousMerge);
        }

        // ---- identity ----

        Session Auth(Req r, bool allowTakenOver = false)
        {
            if (string.IsNullOrEmpty(r.Bearer)) throw Fail(401, "Not authenticated");
            if (!accessTokens.TryGetValue(r.Bearer, out var token) || token.Expires <= DateTime.UtcNow || token.Session.Closed)
                throw Fail(401, "Invalid or expired token");
            if (token.Session.TakenOver && !allowTakenOver) throw Fail(401, "SESSION_TAKEN_OVER");
            return token.Session;
        }

        User Me(Req r) => Auth(r).User;

        /// <summary>The caller as a player: the account when a bearer is sent, else the anonymous installation.</summary>
        Player PlayerOf(Req r)
        {
            if (!string.IsNullOrEmpty(r.Bearer)) return Me(r).Player;
            string id = r.Query["installation_id"];
            if (string.IsNullOrEmpty(id) || !anonymous.TryGetValue(id, out var player)) throw Fail(401, "Not authenticated");
            player.LastActivity = DateTime.UtcNow;
            return player;
        }

        Player NewPlayer(User user)
        {
            var player = new Player { Id = NextId(), User = user, LastActivity = DateTime.UtcNow };
            players[player.Id] = player;
            return player;
        }

        JObject Tokens(Session session)
        {
            session.RefreshToken = "rt_" + NewToken();
            string access = "at_" + NewToken();
            accessTokens[access] = new AccessToken { Session = session, Expires = DateTime.UtcNow + AccessTokenLifetime };
            return new JObject { ["access_token"] = access, ["refresh_token"] = session.RefreshToken, ["token_type"] = "bearer" };
        }

        void SendMail(User user, string kind, string email)
        {
            string token = NewCode(8);
            mailTokens[token] = new MailToken
            {
                User = user,
                Kind = kind,
                Email = email,
                Expires = DateTime.UtcNow.AddHours(kind == "verify" ? 24 : 1)
            };
            outbox.Add(new Mail { To = email, Kind = kind, Token = token });
            Console.WriteLine("[mail] to " + email + ": " + kind + " token " + token);
        }

        static JObject Profile(User u) => new JObject
        {
            ["id"] = u.Id,
            ["username"] = u.Username,
            ["email"] = u.Email,
            ["pending_email"] = u.PendingEmail,
            ["email_verified"] = u.EmailVerified,
            ["auth_provider"] = "local",
            ["terms_version"] = u.TermsVersion,
            ["terms_accepted_at"] = Iso(u.TermsAcceptedAt),
            ["newsletter_opt_in"] = u.Newsletter
        };

        bool EmailInUse(string email, User except) =>
            users.Any(u => u != except && (Same(u.Email, email) || Same(u.PendingEmail, email)));

        static string CheckedEmail(string email)
        {
            email = (email ?? "").Trim();
            int at = email.IndexOf('@');
            if (at <= 0 || at == email.Length - 1 || email.Contains(' ')) throw Invalid("email", "value_error", "value is not a valid email address");
            return email;
        }

        // ---- auth ----

        object Register(Req r)
        {
            string username = (Str(r.Body, "username") ?? "").Trim();
            string password = Str(r.Body, "password") ?? "";
            if (username.Length < 3) throw TooShort("username", 3);
            if (password.Length < 8) throw TooShort("password", 8);
            string email = CheckedEmail(Str(r.Body, "email"));
            if (users.Any(u => Same(u.Username, username))) throw Fail(400, "Username already taken");
            if (EmailInUse(email, null)) throw Fail(400, "Email already registered");
            var user = new User { Id = NextId(), Username = username, Email = email, Password = password };
            user.Player = NewPlayer(user);
            users.Add(user);
            SendMail(user, "verify", email);
            return Created(new JObject { ["message"] = "Registered. The verification token was sent to " + email + ".", ["id"] = user.Id });
        }

        object VerifyEmail(Req r)
        {
            string token = (Str(r.Body, "token") ?? "").Trim();
            if (!mailTokens.TryGetValue(token, out var mail) || mail.Kind != "verify" || mail.Expires < DateTime.UtcNow || !users.Contains(mail.User))
                throw Fail(400, "Invalid or expired token");
            var user = mail.User;
            if (!Same(mail.Email, user.Email))
            {
                if (!Same(mail.Email, user.PendingEmail)) throw Fail(400, "Invalid or expired token");
                if (users.Any(u => u != user && Same(u.Email, mail.Email))) throw Fail(400, "Email already registered");
                user.Email = user.PendingEmail;
                user.PendingEmail = null;
            }
            mailTokens.Remove(token);
            user.EmailVerified = true;
            return Message("Email verified");
        }

        object ResendVerification(Req r)
        {
            string email = CheckedEmail(Str(r.Body, "email"));
            var user = users.FirstOrDefault(u => (Same(u.Email, email) && !u.EmailVerified) || Same(u.PendingEmail, email));
            if (user != null) SendMail(user, "verify", Same(user.PendingEmail, email) ? user.PendingEmail : user.Email);
            return Message("If the address waits for verification, a new token was sent.");
        }

        object ForgotPassword(Req r)
        {
            string email = CheckedEmail(Str(r.Body, "email"));
            var user = users.FirstOrDefault(u => Same(u.Email, email));
            if (user != null) SendMail(user, "reset", user.Email);
            return Message("If the address is registered, a reset token was sent.");
        }

        object Login(Req r)
        {
            string login = (Str(r.Body, "login") ?? "").Trim();
            string password = Str(r.Body, "password") ?? "";
            var user = users.FirstOrDefault(u => Same(u.Username, login) || Same(u.Email, login));
            if (user == null || user.Password != password) throw Fail(401, "Incorrect login or password");
            if (!user.EmailVerified) throw Fail(403, "EMAIL_NOT_VERIFIED");
            foreach (var old in sessions.Where(s => s.User == user && !s.Closed)) old.TakenOver = true;
            var session = new Session { User = user, DeviceId = Str(r.Body, "device_id") };
            sessions.Add(session);
            return Tokens(session);
        }

        object Refresh(Req r)
        {
            string token = Str(r.Body, "refresh_token");
            var session = string.IsNullOrEmpty(token) ? null : sessions.FirstOrDefault(s => s.RefreshToken == token);
            if (session == null || session.Closed) throw Fail(401, "Invalid refresh token");
            if (session.TakenOver) throw Fail(401, "SESSION_TAKEN_OVER");
            return Tokens(session);
        }

        object Logout(Req r)
        {
            string token = Str(r.Body, "refresh_token");
            var session = string.IsNullOrEmpty(token) ? null : sessions.FirstOrDefault(s => s.RefreshToken == token);
            if (session != null) CloseSession(session);
            return Message("Logged out");
        }

        void CloseSession(Session session)
        {
            session.Closed = true;
            foreach (var key in accessTokens.Where(kv => kv.Value.Session == session).Select(kv => kv.Key).ToList())
                accessTokens.Remove(key);
        }

        // ---- users/me ----

        object UpdateMe(Req r)
        {
            var user = Me(r);
            string username = Str(r.Body, "username")?.Trim();
            string email = Str(r.Body, "email");
            if (username != null)
            {
                if (username.Length < 3) throw TooShort("username", 3);
                if (users.Any(u => u != user && Same(u.Username, username))) throw Fail(400, "Username already taken");
            }
            bool newEmail = false;
            if (email != null)
            {
                email = CheckedEmail(email);
                newEmail = !Same(email, user.Email) && !Same(email, user.PendingEmail);
                if (newEmail && EmailInUse(email, user)) throw Fail(400, "Email already registered");
            }
            if (username != null) user.Username = username;
            if (email != null && Same(email, user.Email)) user.PendingEmail = null;
            if (newEmail)
            {
                user.PendingEmail = email;
                SendMail(user, "verify", email);
            }
            return Profile(user);
        }

        object DeleteMe(Req r)
        {
            var user = Me(r);
            users.Remove(user);
            foreach (var session in sessions.Where(s => s.User == user)) CloseSession(session);
            foreach (var key in stores.Keys.Where(k => k.StartsWith(user.Id + "/")).ToList()) stores.Remove(key);
            foreach (var t in tournaments)
            {
                t.Members.Remove(user.Player.Id);
                if (t.Owner == user.Player) t.Active = false;
            }
            players.Remove(user.Player.Id);
            return Message("Account deleted");
        }

        object ChangePassword(Req r)
        {
            var user = Me(r);
            if (Str(r.Body, "current_password") != user.Password) throw Fail(400, "Invalid current password");
            string password = Str(r.Body, "new_password") ?? "";
            if (password.Length < 8) throw TooShort("new_password", 8);
            user.Password = password;
            return Message("Password changed");
        }

        object AcceptTerms(Req r)
        {
            var user = Me(r);
            string version = (Str(r.Body, "terms_version") ?? "").Trim();
            if (version.Length == 0) throw Invalid("terms_version", "missing", "Field required");
            user.TermsVersion = version;
            user.TermsAcceptedAt = DateTime.UtcNow;
            user.Newsletter = Bool(r.Body, "newsletter_opt_in") ?? false;
            return Profile(user);
        }

        // ---- sync ----

        SyncStore Store(User user, string app)
        {
            string key = user.Id + "/" + app;
            if (!stores.TryGetValue(key, out var store)) stores[key] = store = new SyncStore();
            return store;
        }

        static readonly string[] OpKinds = { "upsert_node", "delete_node", "set_setting", "add_score" };

        object Sync(Req r)
        {
            var session = Auth(r, allowTakenOver: true);
            var store = Store(session.User, r.App);
            long since = Long(r.Body, "since_version") ?? 0;
            var ops = r.Body["ops"];
            if (ops != null && ops.Type != JTokenType.Null && !(ops is JArray)) throw Invalid("ops", "list_type", "Input should be a valid list");
            var list = (ops as JArray)?.ToList() ?? new List<JToken>();
            if (list.Any(op => !(op is JObject o) || !OpKinds.Contains(Str(o, "kind"))))
                throw Invalid("ops", "value_error", "each op needs a kind: " + string.Join(", ", OpKinds));
            int applied = list.Count(op => ApplyOp(store, (JObject)op));
            if (applied > 0) store.UpdatedAt = DateTime.UtcNow;
            var answer = new JObject
            {
                ["version"] = store.Version,
                ["nodes"] = new JArray(),
                ["settings"] = new JArray(),
                ["applied"] = applied,
                ["total_score"] = store.Score,
                ["session_taken_over"] = session.TakenOver
            };
            if (!session.TakenOver)
            {
                answer["nodes"] = new JArray(store.Nodes.Values.Where(n => since == 0 ? !(bool)n["deleted"] : (long)n["version"] > since));
                answer["settings"] = new JArray(store.Settings.Values.Where(s => since == 0 || (long)s["version"] > since));
            }
            return answer;
        }

        /// <summary>Applies one op once (by op_id); node and setting changes go by changed_at, the newest wins.</summary>
        bool ApplyOp(SyncStore store, JObject op)
        {
            string opId = Str(op, "op_id");
            if (!string.IsNullOrEmpty(opId) && !store.OpIds.Add(opId)) return false;
            long at = Long(op, "changed_at") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string nodeId = Str(op, "node_id");
            switch (Str(op, "kind"))
            {
                case "upsert_node":
                    if (string.IsNullOrEmpty(nodeId) || (store.Nodes.TryGetValue(nodeId, out var old) && (long)old["changed_at"] > at)) return false;
                    bool folder = Bool(op, "is_folder") ?? false;
                    store.Nodes[nodeId] = new JObject
                    {
                        ["node_id"] = nodeId,
                        ["parent_id"] = Str(op, "parent_id") ?? "",
                        ["name"] = Str(op, "name") ?? "",
                        ["is_folder"] = folder,
                        ["content"] = folder ? null : Str(op, "content") ?? "",
                        ["deleted"] = false,
                        ["changed_at"] = at,
                        ["version"] = ++store.Version
                    };
                    return true;
                case "delete_node":
                    if (string.IsNullOrEmpty(nodeId) || !store.Nodes.TryGetValue(nodeId, out var node) || (bool)node["deleted"] || (long)node["changed_at"] > at) return false;
                    Tombstone(store, nodeId, at);
                    return true;
                case "set_setting":
                    string key = Str(op, "key");
                    if (string.IsNullOrEmpty(key) || (store.Settings.TryGetValue(key, out var setting) && (long)setting["changed_at"] > at)) return false;
                    store.Settings[key] = new JObject
                    {
                        ["key"] = key,
                        ["value"] = op["value"]?.DeepClone() ?? JValue.CreateNull(),
                        ["changed_at"] = at,
                        ["version"] = ++store.Version
                    };
                    return true;
                default:
                    store.Score = Math.Max(0, store.Score + (Long(op, "delta") ?? 0));
                    return true;
            }
        }

        static void Tombstone(SyncStore store, string nodeId, long at)
        {
            var node = store.Nodes[nodeId];
            node["deleted"] = true;
            node["changed_at"] = at;
            node["version"] = ++store.Version;
            foreach (var child in store.Nodes.Values.Where(n => Str(n, "parent_id") == nodeId && !(bool)n["deleted"]).ToList())
                Tombstone(store, Str(child, "node_id"), at);
        }

        // ---- anonymous players ----

        static JObject Anon(Player p) => new JObject
        {
            ["installation_id"] = p.InstallationId,
            ["short_name"] = p.ShortName,
            ["long_name"] = p.LongName,
            ["total_score"] = p.Score,
            ["last_activity_at"] = Iso(p.LastActivity)
        };

        Player FindAnonymous(string installationId)
        {
            if (string.IsNullOrEmpty(installationId) || !anonymous.TryGetValue(installationId, out var player))
                throw Fail(404, "Anonymous player not found");
            player.LastActivity = DateTime.UtcNow;
            return player;
        }

        object AnonymousRegister(Req r)
        {
            string id = (Str(r.Body, "installation_id") ?? "").Trim();
            if (id.Length == 0) throw Invalid("installation_id", "missing", "Field required");
            string name = Str(r.Body, "short_name") ?? "";
            if (name.Length == 0 || name.Trim() != name) throw Invalid("short_name", "value_error", "short_name is empty");
            if (name.Length > 20) throw Invalid("short_name", "string_too_long", "String should have at most 20 characters");
            if (name.Any(c => !char.IsLetterOrDigit(c) && "_-@.".IndexOf(c) < 0))
                throw Invalid("short_name", "value_error", "short_name may hold letters, digits and _ - @ . only");
            if (!anonymous.TryGetValue(id, out var player))
            {
                player = NewPlayer(null);
                player.InstallationId = id;
                anonymous[id] = player;
            }
            player.ShortName = name;
            player.LongName = name + "#" + player.Id.ToString("D4");
            player.LastActivity = DateTime.UtcNow;
            return Anon(player);
        }

        object AnonymousScore(Req r)
        {
            var player = FindAnonymous(Str(r.Body, "installation_id"));
            long score = Long(r.Body, "total_score") ?? 0;
            if (score < 0) throw Invalid("total_score", "greater_than_equal", "Input should be greater than or equal to 0");
            player.Score = score;
            return Anon(player);
        }

        /// <summary>Moves the anonymous player's score, awards, memberships and progress into the account.</summary>
        object AnonymousMerge(Req r)
        {
            var user = Me(r);
            var from = FindAnonymous(Str(r.Body, "installation_id"));
            var into = user.Player;
            var store = Store(user, r.App);
            store.Score += from.Score;
            store.UpdatedAt = DateTime.UtcNow;
            foreach (var grant in grants.Where(g => g.Player == from)) grant.Player = into;
            foreach (var t in tournaments)
            {
                if (t.Members.Remove(from.Id, out var membership) && !t.Members.ContainsKey(into.Id)) t.Members[into.Id] = membership;
            }
            foreach (var p in progress.Where(p => p.Player == from).ToList())
            {
                if (progress.Any(q => q.Player == into && q.Competition == p.Competition)) progress.Remove(p);
                else p.Player = into;
            }
            anonymous.Remove(from.InstallationId);
            players.Remove(from.Id);
            var settings = new JObject();
            foreach (var s in store.Settings.Values) settings[Str(s, "key")] = s["value"];
            return new JObject
            {
                ["game_settings"] = settings.ToString(Formatting.None),
                ["user_games"] = new JArray(store.Nodes.Values.Where(n => !(bool)n["deleted"])).ToString(Formatting.None),
                ["total_score"] = store.Score,
                ["updated_at"] = Iso(store.UpdatedAt),
                ["local_import_done"] = store.Version > 0
            };
        }
    }
}
