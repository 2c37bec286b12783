using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Xunit;

namespace ArCoTet.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void TheServerGivesTheFreeTierWithEveryPaidFeatureLocked() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.Run(LicenseService.RefreshRoutine());
            Assert.Equal(LicenseTier.Free, LicenseService.Tier);
            foreach (Feature feature in FeatureCodes.All)
            {
                Assert.Equal(FeatureCodes.RequiredTier(feature) == LicenseTier.Free, LicenseService.IsEnabled(feature));
            }
        });

        [Fact]
        public void WithoutTheServerTheCallIsANetworkErrorAndTheCachedLicenceStays() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.Run(LicenseService.RefreshRoutine());
            server.Stop();

            ApiResult result = null;
            Server.Run(LicenseApi.GetState((r, body) => result = r));
            Assert.Equal(0, result.StatusCode);
            Assert.True(result.IsNetworkError);
            Server.Run(LicenseService.RefreshRoutine());
            Assert.Equal(LicenseTier.Free, LicenseService.Tier);
        });
    }
}
