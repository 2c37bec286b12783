/*
 * Checks how the API client handles a 401 against a test server. First, an access token the server
 * has expired is replaced and the request is repeated without the caller seeing the failure. Then
 * a login of the same account from another device ends this session, and the client reports it as
 * taken over.
 */
using Assets.Scripts.Auth;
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
            // The call can only succeed if Get refreshed the expired token and sent the request
            // again, because the token it started with is no longer accepted.
            ApiResult me = Server.Call(cb => GServerAPIClient.Get("/users/me", cb));
            Assert.True(me.Success);
            Assert.NotEqual(expired, AuthSession.Instance.AccessToken);

            // The same account logs in on another device: this one's session is over.
            Assert.True(Server.Login("ann", Server.Password("ann"), "other-device").Success);
            ApiResult taken = Server.Call(cb => GServerAPIClient.Get("/users/me", cb));
            Assert.Equal(401, taken.StatusCode);
            Assert.True(GServerAPIClient.IsSessionTakenOver(taken));
        });
    }
}
