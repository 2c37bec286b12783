using System.IO;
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
            string dir = Directory.CreateTempSubdirectory("arcotet-").FullName;
            using (var server = Server.Start())
            {
                Sandbox.Run(static () =>
                {
                    Server.Register("ann");
                    StayLoggedInStorage.Save("ann", Server.Password("ann"));
                }, dir);
                // Each launch restores the session silently: first with the saved login, then with the refresh token.
                Sandbox.Run(static () =>
                {
                    AssertRestored(offline: false);
                    StayLoggedInStorage.Clear();
                }, dir);
                Sandbox.Run(static () => AssertRestored(offline: false), dir);
                server.Stop();
                Sandbox.Run(static () => AssertRestored(offline: true), dir);
            }
            Directory.Delete(dir, true);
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
