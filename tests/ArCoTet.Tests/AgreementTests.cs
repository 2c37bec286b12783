/*
 * Checks both agreements: a logged-in user whose profile records older terms is moved to the
 * current terms without a prompt, and a device agreement accepted locally is still accepted after
 * a restart, but only when its version is the current one.
 */
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    public class AgreementTests
    {
        [Fact]
        public void ALoggedInUserWithOlderTermsAcceptsTheCurrentOnesSilently() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.LogIn("ann");
            // Posting acceptance of version 0.9 leaves the server with older terms, and the
            // profile from the reply becomes the current user.
            var older = new ApiAcceptTermsRequest { terms_version = "0.9" };
            ApiResult accepted = Server.Call(cb => GServerAPIClient.PostJson("/users/me/accept-terms", JsonUtility.ToJson(older), cb));
            AuthSession.Instance.SetCurrentUser(JsonUtility.FromJson<ApiUserProfileResponse>(accepted.Body));
            Assert.True(UserAgreementService.NeedsAcceptance());

            bool ok = false;
            Server.Run(UserAgreementService.AutoAcceptSilentlyIfNeeded(r => ok = r));
            Assert.True(ok);
            Assert.False(UserAgreementService.NeedsAcceptance());
            var me = JsonUtility.FromJson<ApiUserProfileResponse>(Server.Call(cb => GServerAPIClient.Get("/users/me", cb)).Body);
            // The server's profile now records the current terms version.
            Assert.Equal(AppConstants.CurrentUserAgreementVersion, me.terms_version);
        });

        [Fact]
        public void TheAcceptedDeviceAgreementIsStoredAcrossARestart() => Sandbox.Restarts(static () =>
        {
            Assert.True(DeviceAgreementService.NeedsAcceptance());
            DeviceAgreementService.AcceptLocally("1.0");
            // Accepting "1.0" is stored, but acceptance is still needed, since only the current
            // version counts.
            Assert.True(DeviceAgreementService.NeedsAcceptance());
            DeviceAgreementService.AcceptLocally(AppConstants.CurrentDeviceAgreementVersion);
        }, static () => Assert.False(DeviceAgreementService.NeedsAcceptance()));
    }
}
