using System;
using System.Collections;
using System.Linq;
using ArCoTet.GameServer;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    /// <summary>
    /// The game server stand-in for a test (in-process, on a free port, ARCOTET_API_URL pointing at it; kept in the
    /// process's data so that sandboxed runs find it) and the player loop that drives the game's calls to it.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// AppDomain data is shared by all load contexts, so a sandboxed copy of this class reads
        /// the host that this copy stored.
        /// </summary>
        private const string Slot = "ArCoTet.Tests.Server";

        public static ServerHost Start(int port = 0)
        {
            // Port 0 picks a free port. A given port brings a host back on the same address.
            ServerHost host = ServerHost.Start(port);
            // The game reaches the server at the address in this variable.
            Environment.SetEnvironmentVariable("ARCOTET_API_URL", host.BaseUrl);
            AppDomain.CurrentDomain.SetData(Slot, host);
            return host;
        }

        public static ServerHost Current => (ServerHost)AppDomain.CurrentDomain.GetData(Slot);

        /// <summary>Runs a coroutine to its end through the player loop, on the game's coroutine host.</summary>
        public static void Run(IEnumerator routine)
        {
            // Without a built scene the game may have no coroutine host, so one is made.
            if (AuthRuntime.CoroutineHost == null)
            {
                AuthRuntime.CoroutineHost = new GameObject("CoroutineHost").AddComponent<MonoBehaviour>();
            }
            bool done = false;
            AuthRuntime.CoroutineHost.StartCoroutine(Then(routine, () => done = true));
            // Fails if the coroutine takes more than 120 s of the player loop.
            Assert.True(PlayerLoop.RunUntil(() => done, 120f), "the coroutine did not finish");
        }

        private static IEnumerator Then(IEnumerator routine, Action done)
        {
            // Yielding the routine runs it to its end before done is called.
            yield return routine;
            done();
        }

        /// <summary>One call through the game's client.</summary>
        public static ApiResult Call(Func<Action<ApiResult>, IEnumerator> call)
        {
            ApiResult result = null;
            Run(call(r => result = r));
            return result;
        }

        public static string Password(string name) => name + "-secret";

        /// <summary>Registers an account and (unless told not to) confirms its e-mail with the token the stand-in mailed.</summary>
        public static void Register(string name, bool verify = true)
        {
            // The e-mail and password are derived from the name, so Login and Password can rebuild
            // them.
            var request = new ApiRegisterRequest { username = name, email = name + "@example.org", password = Password(name) };
            Assert.True(Call(cb => GServerAPIClient.PostJson("/auth/register", JsonUtility.ToJson(request), cb, false)).Success);
            if (verify)
            {
                // The latest mail to that address holds the token. Last throws if none was sent.
                var token = new ApiVerifyEmailRequest { token = Current.Outbox.Last(m => m.To == request.email).Token };
                Assert.True(Call(cb => GServerAPIClient.PostJson("/auth/verify-email", JsonUtility.ToJson(token), cb, false)).Success);
            }
        }

        /// <summary>A login call for that account, from this device unless another is named; the session is not touched.</summary>
        public static ApiResult Login(string login, string password, string device = null)
        {
            var request = new ApiLoginRequest { login = login, password = password };
            // The request keeps its own device_id unless a device is named.
            request.device_id = device ?? request.device_id;
            return Call(cb => GServerAPIClient.PostJson("/auth/login", JsonUtility.ToJson(request), cb, false));
        }

        /// <summary>An account (registered first, unless it exists) logged in as the account screen does it (stay logged in).</summary>
        public static void LogIn(string name, bool register = true)
        {
            if (register)
            {
                Register(name);
            }
            var tokens = JsonUtility.FromJson<ApiTokenResponse>(Login(name, Password(name)).Body);
            // The true flag means stay logged in, as the account screen does.
            AuthSession.Instance.SetTokens(tokens.access_token, tokens.refresh_token, true);
            AuthSession.Instance.SetCurrentUser(JsonUtility.FromJson<ApiUserProfileResponse>(Call(cb => GServerAPIClient.Get("/users/me", cb)).Body));
        }

        /// <summary>Leaves the account and plays as a registered anonymous player of this device.</summary>
        public static void PlayAnonymously(string nickname)
        {
            AuthSession.Instance.Clear();
            ApiAnonymousUserResponse me = null;
            // Run waits for the callback, so me is set before it is read.
            Run(AnonymousUserApi.Register(AnonymousUserService.EnsureInstallationId(), nickname, (r, p) => me = p));
            AnonymousUserService.ApplyRegistration(me.short_name, me.long_name);
        }

        /// <summary>Posts the game's solve to the archive once more, as another player would; the answer says what it holds.</summary>
        public static ApiGameArchiveSolveResponse SolveAgain(Game game, int value) =>
            JsonUtility.FromJson<ApiGameArchiveSolveResponse>(Call(cb => GServerAPIClient.PostJson("/games/archive/solve",
                GameArchiveClient.BuildSolveRequestJson(game, value), cb, false)).Body);
    }
}
