// The game server stand-in: accounts, sessions (one login per account), anonymous players and the user sync store.
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArCoTet.GameServer
{
    public sealed partial class ServerHost
    {
        static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);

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
            public readonly SyncStore Store = new SyncStore();
        }

        sealed class Session
        {
            public User User;
            public string RefreshToken;
            public bool TakenOver;
            public bool Closed;
        }

        sealed class AccessToken
        {
            public Session Session;
            public DateTime Expires;
        }

        /// <summary>A verification token: confirms this address of the user.</summary>
        sealed class MailToken
        {
            public User User;
            public string Email;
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

        /// <summary>An account's synced games (nodes) and settings, in the game's own sync records.</summary>
        sealed class SyncStore
        {
            public long Version;
            public long Score;
            public DateTime UpdatedAt = DateTime.UtcNow;
            public readonly Dictionary<string, SyncNodeRecord> Nodes = new Dictionary<string, SyncNodeRecord>();
            public readonly Dictionary<string, SyncSettingRecord> Settings = new Dictionary<string, SyncSettingRecord>();
            public readonly HashSet<string> OpIds = new HashSet<string>();
        }

        readonly List<User> users = new List<User>();
        readonly List<Session> sessions = new List<Session>();
        readonly Dictionary<string, AccessToken> accessTokens = new Dictionary<string, AccessToken>();
        readonly Dictionary<string, MailToken> mailTokens = new Dictionary<string, MailToken>();
        readonly Dictionary<string, Player> anonymous = new Dictionary<string, Player>();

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
            if (kind == "verify") mailTokens[token] = new MailToken { User = user, Email = email };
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
            string username = ((string)r.Body["username"] ?? "").Trim();
            string password = (string)r.Body["password"] ?? "";
            if (username.Length < 3) throw TooShort("username", 3);
            if (password.Length < 8) throw TooShort("password", 8);
            string email = CheckedEmail((string)r.Body["email"]);
            if (users.Any(u => Same(u.Username, username))) throw Fail(400, "Username already taken");
            if (EmailInUse(email, null)) throw Fail(400, "Email already registered");
            var user = new User { Id = NextId(), Username = username, Email = email, Password = password };
            user.Player = new Player { Id = NextId(), User = user, LastActivity = DateTime.UtcNow };
            users.Add(user);
            SendMail(user, "verify", email);
            return Created(Message("Registered. The verification token was sent to " + email + "."));
        }

        object VerifyEmail(Req r)
        {
            string token = ((string)r.Body["token"] ?? "").Trim();
            if (!mailTokens.TryGetValue(token, out var mail) || !users.Contains(mail.User)) throw Fail(400, "Invalid or expired token");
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
            string email = CheckedEmail((string)r.Body["email"]);
            var user = users.FirstOrDefault(u => (Same(u.Email, email) && !u.EmailVerified) || Same(u.PendingEmail, email));
            if (user != null) SendMail(user, "verify", Same(user.PendingEmail, email) ? user.PendingEmail : user.Email);
            return Message("If the address waits for verification, a new token was sent.");
        }

        object ForgotPassword(Req r)
        {
            string email = CheckedEmail((string)r.Body["email"]);
            var user = users.FirstOrDefault(u => Same(u.Email, email));
            if (user != null) SendMail(user, "reset", user.Email);
            return Message("If the address is registered, a reset token was sent.");
        }

        object Login(Req r)
        {
            string login = ((string)r.Body["login"] ?? "").Trim();
            var user = users.FirstOrDefault(u => Same(u.Username, login) || Same(u.Email, login));
            if (user == null || user.Password != (string)r.Body["password"]) throw Fail(401, "Incorrect login or password");
            if (!user.EmailVerified) throw Fail(403, "EMAIL_NOT_VERIFIED");
            foreach (var old in sessions.Where(s => s.User == user)) old.TakenOver = true;
            var session = new Session { User = user };
            sessions.Add(session);
            return Tokens(session);
        }

        Session ByRefreshToken(Req r)
        {
            string token = (string)r.Body["refresh_token"];
            return sessions.FirstOrDefault(s => s.RefreshToken == token && !s.Closed);
        }

        object Refresh(Req r)
        {
            var session = ByRefreshToken(r) ?? throw Fail(401, "Invalid refresh token");
            if (session.TakenOver) throw Fail(401, "SESSION_TAKEN_OVER");
            return Tokens(session);
        }

        object Logout(Req r)
        {
            var session = ByRefreshToken(r);
            if (session != null) session.Closed = true;
            return Message("Logged out");
        }

        // ---- users/me ----

        object UpdateMe(Req r)
        {
            var user = Me(r);
            string username = ((string)r.Body["username"])?.Trim();
            string email = (string)r.Body["email"];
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
            foreach (var session in sessions.Where(s => s.User == user)) session.Closed = true;
            foreach (var t in tournaments)
            {
                t.Members.Remove(user.Player);
                if (t.Owner == user.Player) t.Active = false;
            }
            return Message("Account deleted");
        }

        object ChangePassword(Req r)
        {
            var user = Me(r);
            if ((string)r.Body["current_password"] != user.Password) throw Fail(400, "Invalid current password");
            string password = (string)r.Body["new_password"] ?? "";
            if (password.Length < 8) throw TooShort("new_password", 8);
            user.Password = password;
            return Message("Password changed");
        }

        object AcceptTerms(Req r)
        {
            var user = Me(r);
            user.TermsVersion = (string)r.Body["terms_version"];
            user.TermsAcceptedAt = DateTime.UtcNow;
            user.Newsletter = (bool?)r.Body["newsletter_opt_in"] ?? false;
            return Profile(user);
        }

        // ---- sync ----

        /// <summary>Applies the ops (each once), then answers the changes after since_version (0 = every live node).
        /// A taken-over session's ops still count; its answer says so and carries no nodes or settings.</summary>
        object Sync(Req r)
        {
            var session = Auth(r, allowTakenOver: true);
            var store = session.User.Store;
            var request = r.Body.ToObject<SyncRequestDto>();
            var answer = new SyncResponseDto { Applied = request.Ops.Count(op => ApplyOp(store, op)) };
            if (answer.Applied > 0) store.UpdatedAt = DateTime.UtcNow;
            answer.Version = store.Version;
            answer.TotalScore = store.Score;
            answer.SessionTakenOver = session.TakenOver;
            if (!session.TakenOver)
            {
                long since = request.SinceVersion;
                answer.Nodes = store.Nodes.Values.Where(n => since == 0 ? !n.Deleted : n.Version > since).ToList();
                answer.Settings = store.Settings.Values.Where(s => s.Version > since).ToList();
            }
            return JObject.FromObject(answer);
        }

        /// <summary>Applies one op once (by op_id); node and setting changes go by changed_at, the newest wins.</summary>
        static bool ApplyOp(SyncStore store, SyncOp op)
        {
            if (!store.OpIds.Add(op.OpId)) return false;
            long at = op.ChangedAt ?? 0;
            switch (op.Kind)
            {
                case "upsert_node":
                    if (store.Nodes.TryGetValue(op.NodeId, out var old) && old.ChangedAt > at) return false;
                    bool folder = op.IsFolder ?? false;
                    store.Nodes[op.NodeId] = new SyncNodeRecord
                    {
                        NodeId = op.NodeId,
                        ParentId = op.ParentId ?? "",
                        Name = op.Name ?? "",
                        IsFolder = folder,
                        Content = folder ? null : op.Content ?? "",
                        ChangedAt = at,
                        Version = ++store.Version
                    };
                    return true;
                case "delete_node":
                    if (!store.Nodes.TryGetValue(op.NodeId, out var node) || node.Deleted || node.ChangedAt > at) return false;
                    Tombstone(store, node, at);
                    return true;
                case "set_setting":
                    if (store.Settings.TryGetValue(op.Key, out var setting) && setting.ChangedAt > at) return false;
                    store.Settings[op.Key] = new SyncSettingRecord { Key = op.Key, Value = op.Value, ChangedAt = at, Version = ++store.Version };
                    return true;
                default:
                    store.Score = Math.Max(0, store.Score + (op.Delta ?? 0));
                    return true;
            }
        }

        static void Tombstone(SyncStore store, SyncNodeRecord node, long at)
        {
            node.Deleted = true;
            node.ChangedAt = at;
            node.Version = ++store.Version;
            foreach (var child in store.Nodes.Values.Where(n => n.ParentId == node.NodeId && !n.Deleted).ToList())
                Tombstone(store, child, at);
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

        /// <summary>Registers the installation, or renames it; the short name follows the game's own rule.</summary>
        object AnonymousRegister(Req r)
        {
            string id = (string)r.Body["installation_id"];
            string name = (string)r.Body["short_name"];
            if (!AnonymousUserService.TryValidateShortName(name, out string error)) throw Invalid("short_name", "value_error", error);
            if (!anonymous.TryGetValue(id, out var player))
            {
                player = new Player { Id = NextId(), InstallationId = id };
                anonymous[id] = player;
            }
            player.ShortName = name;
            player.LongName = name + "#" + player.Id.ToString("D4");
            player.LastActivity = DateTime.UtcNow;
            return Anon(player);
        }

        object AnonymousScore(Req r)
        {
            var player = FindAnonymous((string)r.Body["installation_id"]);
            player.Score = (long)r.Body["total_score"];
            return Anon(player);
        }

        /// <summary>Moves the anonymous player's score, awards, memberships and progress into the account.</summary>
        object AnonymousMerge(Req r)
        {
            var user = Me(r);
            var from = FindAnonymous((string)r.Body["installation_id"]);
            var into = user.Player;
            var store = user.Store;
            store.Score += from.Score;
            store.UpdatedAt = DateTime.UtcNow;
            foreach (var grant in grants.Where(g => g.Player == from)) grant.Player = into;
            foreach (var t in tournaments)
            {
                if (t.Members.Remove(from, out var membership)) t.Members.TryAdd(into, membership);
            }
            foreach (var p in progress.Where(p => p.Player == from).ToList())
            {
                if (progress.Any(q => q.Player == into && q.Competition == p.Competition)) progress.Remove(p);
                else p.Player = into;
            }
            anonymous.Remove(from.InstallationId);
            return new JObject
            {
                ["game_settings"] = new JObject(store.Settings.Values.Select(s => new JProperty(s.Key, s.Value))).ToString(Formatting.None),
                ["user_games"] = JsonConvert.SerializeObject(store.Nodes.Values.Where(n => !n.Deleted)),
                ["total_score"] = store.Score,
                ["updated_at"] = Iso(store.UpdatedAt),
                ["local_import_done"] = store.Version > 0
            };
        }
    }
}
