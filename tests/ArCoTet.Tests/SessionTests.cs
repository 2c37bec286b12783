/*
 * Checks silent session restore over four simulated launches that share one test server. The first
 * launch registers a user and saves its login. The second restores from that login and then clears
 * it. The third restores with only the refresh token left over. The fourth stops the server and
 * expects an offline session for the same user.
 */
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Xunit;

namespace ArCoTet.Tests
{
    public class SessionTests
    {
        [Fact]
        public void TheSavedLoginAndThenTheRefreshTokenRestoreTheSessionAndWithoutTheServerItGoesOffline()
        {
            using var server = Server.Start();
            // Each launch restores the session silently: first with the saved login, then with the refresh token.
            Sandbox.Restarts(static () =>
            {
                Server.Register("ann");
                StayLoggedInStorage.Save("ann", Server.Password("ann"));
            }, static () =>
            {
                AssertRestored(offline: false);
                StayLoggedInStorage.Clear();
            }, static () =>
            {
                AssertRestored(offline: false);
            }, static () =>
            {
                // The launch lambdas are static and cannot capture server, so they reach it
                // through Server.Current.
                Server.Current.Stop();
                AssertRestored(offline: true);
            });
        }

        private static void AssertRestored(bool offline)
        {
            Server.Run(UserPrefsSyncService.TrySilentRestoreRoutine(UserConf.Instance));
            Assert.True(AuthSession.Instance.IsLoggedIn);
            Assert.Equal(offline, AuthSession.Instance.IsOfflineSession);
            Assert.Equal("ann", AuthSession.Instance.CurrentUser.username);
            Assert.NotNull(UserSyncSession.Current);
        }
    }
}
