using System.Collections.Generic;
using Assets.Scripts.Auth;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    public class ServerClientTests
    {
        [Fact]
        public void AnExpiredTokenIsRefreshedAndTheCallRetriedButATakenOverSessionIsReported() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.LogIn("ann");
            string expired = AuthSession.Instance.AccessToken;
            server.ExpireAccessTokens();
            ApiResult me = Server.Call(cb => GServerAPIClient.Get("/users/me", cb));
            Assert.True(me.Success);
            Assert.NotEqual(expired, AuthSession.Instance.AccessToken);

            // The same account logs in on another device: this one's session is over.
            var login = new ApiLoginRequest { login = "ann", password = Server.Password("ann"), device_id = "other-device" };
            Assert.True(Server.Call(cb => GServerAPIClient.PostJson("/auth/login", JsonUtility.ToJson(login), cb, false)).Success);
            ApiResult taken = Server.Call(cb => GServerAPIClient.Get("/users/me", cb));
            Assert.Equal(401, taken.StatusCode);
            Assert.True(GServerAPIClient.IsSessionTakenOver(taken));
        });

        [Fact]
        public void ConnectivityIsMonitoredOnTheLatestLiveHostAndReportsEachChange() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            var changes = new List<bool>();
            GServerConnectivityService.OnlineStateChanged += changes.Add;
            var first = new GameObject("Dispatcher").AddComponent<MonoBehaviour>();
            GServerConnectivityService.StartMonitoring(first);
            Assert.True(PlayerLoop.RunUntil(() => GServerConnectivityService.IsOnline, 10f));

            // The scene's dispatcher goes away; the next one takes the monitoring over.
            Object.Destroy(first.gameObject);
            PlayerLoop.RunFrame();
            GServerConnectivityService.StartMonitoring(new GameObject("Dispatcher").AddComponent<MonoBehaviour>());
            server.Stop();
            Assert.True(PlayerLoop.RunUntil(() => !GServerConnectivityService.IsOnline, 30f));
            Assert.Equal(new[] { true, false }, changes);
        });
    }
}
