/*
 * Checks the anonymous nickname flow against a local server started inside the sandbox. An
 * installation id is ensured, the short name is validated, registered through the API and applied
 * locally, then read back with GetMe. The second test checks the validation error keys, and checks
 * that a stored registration the server answers with 404 is cleared so that registration is needed
 * again.
 */
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Xunit;

namespace ArCoTet.Tests
{
    public class AnonymousPlayerTests
    {
        [Fact]
        public void ANicknameIsRegisteredAndReadBack() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            string id = AnonymousUserService.EnsureInstallationId();
            Assert.True(AnonymousUserService.TryValidateShortName("tet_fan.7", out _));
            ApiAnonymousUserResponse registered = null;
            // The next line dereferences registered, so the test relies on Server.Run finishing
            // the request and its callback before returning.
            Server.Run(AnonymousUserApi.Register(id, "tet_fan.7", (r, p) => registered = p));
            AnonymousUserService.ApplyRegistration(registered.short_name, registered.long_name);

            ApiAnonymousUserResponse me = null;
            Server.Run(AnonymousUserApi.GetMe(id, (r, p) => me = p));
            Assert.Equal("tet_fan.7", me.short_name);
            Assert.Equal(AnonymousUserService.LongName, me.long_name);
            Assert.True(AnonymousUserService.IsAnonymousActive());
        });

        [Fact]
        public void ABadNicknameIsRefusedAndAPurgedRegistrationAsksAgain() => Sandbox.Run(static () =>
        {
            // Each case pairs an input with the expected key suffix: a leading space counts as
            // empty, an inner space as bad characters, and 21 characters as too long.
            foreach (var (name, error) in new[] { ("", "empty"), (" tet", "empty"), ("tet fan", "chars"), (new string('t', 21), "too_long") })
            {
                Assert.False(AnonymousUserService.TryValidateShortName(name, out string key));
                Assert.Equal("anonymous_name.error_" + error, key);
            }

            // Registered on this device, unknown to the server (purged): the start-up re-prompts.
            using var server = Server.Start();
            AnonymousUserService.ApplyRegistration("ghost", "ghost#0001");
            ApiResult result = null;
            Server.Run(AnonymousUserApi.GetMe(AnonymousUserService.EnsureInstallationId(), (r, p) => result = r));
            Assert.Equal(404, result.StatusCode);
            AnonymousUserService.ClearRegistrationForRePrompt();
            Assert.True(AnonymousUserService.NeedsRegistration());
            Assert.Equal("", AnonymousUserService.ShortName);
        });
    }
}
