/*
 * Refreshes the license against a newly started server in a sandbox and checks that the tier reads
 * Free.
 */
using Assets.Scripts.App;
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
                // So each feature is enabled exactly when Free suffices for it.
                Assert.Equal(FeatureCodes.RequiredTier(feature) == LicenseTier.Free, LicenseService.IsEnabled(feature));
            }
        });
    }
}
