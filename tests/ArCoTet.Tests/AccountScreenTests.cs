/*
 * Drives the account screen as a user would: each test starts the server, registers accounts on
 * it, opens the screen from the upper bar, then types into fields and taps controls through the
 * player's commands. Type turns a row name into the whole path of its Inner child, because the
 * type command takes whole paths and finds the input field from that child upward. Status polls
 * the player loop until the status line reads the expected message or the timeout passes, so
 * asynchronous server answers have arrived before anything is asserted. LogIn chains these steps
 * and waits until the sync after the login has ended.
 */
using System.Linq;
using ArCoTet.GameServer;
using ArCoTet.Player;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using UnityEngine;
using Xunit;
using static ArCoTet.Tests.MainScene;

namespace ArCoTet.Tests
{
    /// <summary>The account screen against the server stand-in, opened as the upper bar opens it.</summary>
    public class AccountScreenTests
    {
        [Fact]
        public void RegisterKeepsThePasswordRulesAndTheAgeToggleRefusesATakenNameAndVerifiesWithTheMailedCode() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.Register("bob");
            Open();
            Do("click auth_show_register");
            Type("auth_field_username", "ab");
            Type("auth_field_email", "ann@example.org");
            Type("auth_field_password", "secret-1");
            Type("auth_field_confirm_password", "secret-2");
            // Every field is filled here, yet Register stays disabled until the age confirmation
            // checkbox below is ticked.
            Assert.EndsWith("button (disabled)", Line("auth_register"));
            Do("click " + Below("AgeConfirmToggle", "Checkbox"));
            Do("click auth_register");
            // The form reports one problem at a time: mismatched passwords first, then the short
            // password, then the two-letter username "ab" typed at the start.
            Status("The passwords do not match.");
            Type("auth_field_password", "secret");
            Type("auth_field_confirm_password", "secret");
            Do("click auth_register");
            Status("The password must be at least 8 characters long.");
            Type("auth_field_password", "secret-1");
            Type("auth_field_confirm_password", "secret-1");
            Do("click auth_register");
            Status("The username must be at least 3 characters long.");
            Type("auth_field_username", "bob");
            Do("click auth_register");
            // The taken name comes from the server and is reported only after every local rule
            // above passes.
            Status("This username is already taken.");
            Type("auth_field_username", "ann");
            Do("click auth_register");
            Status("Account created. Check your e-mail for the verification code.");

            Do("click auth_resend");
            Status("A new verification code has been sent.");
            // Two mails to ann: one from the registration and one from the resend.
            Assert.Equal(2, server.Outbox.Count(m => m.To == "ann@example.org"));
            // The last code sent to the address is the one from the resend.
            Type("auth_field_verify_token", server.Outbox.Last(m => m.To == "ann@example.org").Token);
            Do("click auth_verify");
            Status("E-mail verified. You can log in now.");

            // Forgot password: the form takes the address from the login field.
            Type("auth_field_login", "ann@example.org");
            // The first tap opens the reset form and the second sends it, with the address taken
            // from the login field.
            Do("click auth_forgot_password", "click auth_forgot_password_send");
            Status("If the address is known, a reset e-mail is on its way.");
            // The reset mail is the newest entry in the server's outbox.
            Assert.Equal("reset", server.Outbox.Last().Kind);
        });

        [Fact]
        public void LogInRefusesAWrongPasswordMergesTheAnonymousPlayerAndStayLoggedInLogsInAtTheNextStart()
        {
            // The server is started outside both phases, so it keeps the accounts and the session
            // across the restart between them.
            using var server = Server.Start();
            Sandbox.Restarts(static () =>
            {
                Server.Register("ann");
                Server.Register("cat", verify: false);
                Open();
                Type("auth_field_login", "cat@example.org");
                Type("auth_field_password", Server.Password("cat"));
                Do("click auth_login");
                // An unverified account is not logged in; the screen moves to the verification
                // form instead.
                Status("Your e-mail address is not verified yet. Enter the code we sent you.");
                // The verification form's e-mail field is filled from what was typed into the
                // login field.
                Assert.EndsWith("input \"cat@example.org\"", Line("auth_field_email/Inner"));
                Do("click auth_back_to_login");
                Type("auth_field_login", "ann");
                Type("auth_field_password", "wrong-password");
                Do("click auth_login");
                Status("Login failed. Incorrect login or password");
                Type("auth_field_password", Server.Password("ann"));
                // Ticking stay-logged-in before this login is what lets the second phase log in
                // without a password.
                Do("click " + Below("StayLoggedInToggle", "Checkbox"));
                Do("click auth_login");
                Status("You are logged in.");
                Assert.EndsWith("text \"Username: ann\"", Line("ProfileUsername"));
                // After the login, the anonymous player no longer counts as registered.
                Assert.False(AnonymousUserService.IsRegistered);
                ApiResult anonymous = null;
                Server.Run(AnonymousUserApi.GetMe(AnonymousUserService.InstallationId, (r, p) => anonymous = r));
                // The server answers 404 for the installation id, so the anonymous player no
                // longer exists there.
                Assert.Equal(404, anonymous.StatusCode);
                // A new username alone is kept for the next start's silent login too.
                Do("click auth_change_player_name");
                Type("auth_field_username", "anne");
                Do("click auth_change_name_save");
                Status("Your profile has been updated.");
            }, static () =>
            {
                // After the restart nothing is typed; the user comes back with the name changed in
                // the first phase and is logged in.
                Restart();
                Assert.Equal("anne", AuthSession.Instance.CurrentUser?.username);
                Assert.True(AuthSession.Instance.IsLoggedIn);
            });
        }

        [Fact]
        public void TheProfileChangesNameEmailAndPasswordAndTheAnonymousPlayerIsRenamed() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.Register("ann");
            Open();
            Do("click auth_change_player_name");
            // While logged out, the change-name form edits the anonymous player's short name.
            Type("auth_field_short_name", "tet_fan");
            Do("click auth_change_name_save");
            // The full name is the short name plus a suffix after "#", so the test waits for it
            // and then builds the expected message from it.
            Assert.True(PlayerLoop.RunUntil(() => AnonymousUserService.LongName.StartsWith("tet_fan#"), 5f));
            Status("Your player name is now " + AnonymousUserService.LongName + ".");

            Do("click auth_change_name_back");
            LogIn("ann");
            Do("click auth_change_player_name");
            Type("auth_field_username", "anna");
            Type("auth_field_email", "anna@example.org");
            Type("auth_field_current_password", "wrong-password");
            Type("auth_field_new_password", "new-secret");
            Type("auth_field_confirm_password", "new-secret");
            Do("click auth_change_name_save");
            // A wrong current password refuses the whole save, and the name, e-mail and new
            // password are all typed again before the next try.
            Status("The current password is wrong.");
            Type("auth_field_current_password", Server.Password("ann"));
            Type("auth_field_new_password", "new-secret");
            Type("auth_field_confirm_password", "new-secret");
            Do("click auth_change_name_save");
            // A new e-mail address takes effect only after its code is entered; the code is in the
            // newest mail.
            Status("We sent a verification code to anna@example.org.");
            Type("auth_field_verify_token", server.Outbox.Last().Token);
            Do("click auth_verify");
            Status("Your e-mail address has been updated.");
            Assert.EndsWith("text \"Username: anna\"", Line("ProfileUsername"));
            Assert.EndsWith("text \"E-mail: anna@example.org\"", Line("ProfileEmail"));
            // The server accepts the new name with the new password, so both changes reached it.
            Assert.True(Server.Login("anna", "new-secret").Success);
        });

        [Fact]
        public void DeleteAccountAndLogOutWithUnsentEditsAskFirst() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.Register("ann");
            Server.Register("bob");
            Open();
            LogIn("ann");
            Do("click auth_delete_account");
            Assert.EndsWith("text \"Delete your account and all its data for good? This cannot be undone.\"", Line("ConfirmText"));
            Do("click Yes");
            Status("Your account has been deleted.");
            // The deleted account's credentials now get 401 from the server.
            Assert.Equal(401, Server.Login("ann", Server.Password("ann")).StatusCode);

            LogIn("bob");
            // The setting is saved while the server is stopped, so it stays unsynced and the
            // logout warning counts it as one change.
            UserConf.Instance.MyGameSettings.CurrentGameLevel = 5;
            UserConf.Instance.SaveGameSettings();
            server.Stop();
            Do("click auth_logout");
            Assert.True(PlayerLoop.RunUntil(() => Line("ConfirmText").EndsWith("text \"Changes not synced yet: 1. They will be lost. Log out anyway?\""), 5f));
            // The server comes back on the same port, and the test waits until the client sees it
            // online before confirming the logout.
            using var again = ServerHost.Start(server.Port);
            Assert.True(PlayerLoop.RunUntil(() => GServerConnectivityService.IsOnline, 10f));
            Do("click Yes");
            Status("You are logged out.");
            Assert.False(AuthSession.Instance.IsLoggedIn);
        });

        [Fact]
        public void ALoginWhoseSyncFailsSaysSoAndOfflineTheNetworkButtonsAreDisabled() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.Register("ann");
            Open();
            Type("auth_field_login", "ann");
            Type("auth_field_password", Server.Password("ann"));
            // The server goes away once the profile came: the sync after it fails.
            Assert.True(PlayerLoop.ClickHandler(Commands.Find("auth_login"), null));
            Assert.True(PlayerLoop.RunUntil(() => AuthSession.Instance.CurrentUser != null, 5f));
            server.Stop();
            // The profile view still appears although the sync failed.
            Assert.True(PlayerLoop.RunUntil(() => Dump().Contains("/ProfileUsername ("), 5f));
            Assert.EndsWith("text \"Logged in, but your data could not be synced.\"", Line("Status"));

            // The buttons are checked only once the client has noticed it is offline.
            Assert.True(PlayerLoop.RunUntil(() => !GServerConnectivityService.IsOnline, 10f));
            foreach (string button in new[] { "auth_change_player_name", "auth_logout", "auth_delete_account" })
            {
                Assert.EndsWith("| button (disabled)", Line(button));
            }
        });

        [Fact]
        public void ClosingTheScreenWhileTheLoginSyncsLeavesLaterSyncsAndTheScreensButtonsWorking() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Server.Register("ann");
            Open();
            Type("auth_field_login", "ann");
            Type("auth_field_password", Server.Password("ann"));
            Do("click auth_login");
            // Escape is pressed only once the login's sync has started.
            Assert.True(PlayerLoop.RunUntil(() => UserSyncService.IsSyncing, 5f));
            Do("key Escape");
            // The sync still ends after the screen is closed, and opening the screen again and
            // logging out works afterwards.
            Assert.True(PlayerLoop.RunUntil(() => !UserSyncService.IsSyncing, 10f));
            Do("click LoginButton", "click auth_logout");
            Status("You are logged out.");
        });

        /// <summary>Logs in on the open account screen and waits for the login's last step, after its sync (leaving the
        /// screen earlier would stop that sync).</summary>
        internal static void LogIn(string name)
        {
            Type("auth_field_login", name);
            Type("auth_field_password", Server.Password(name));
            Do("click auth_login");
            // Ten seconds instead of the default five, because this message comes only after the
            // sync.
            Status("You are logged in.", 10f);
        }

        /// <summary>A first start until the game runs, then the account screen from the upper bar.</summary>
        private static void Open()
        {
            FirstStart();
            Do("click LoginButton");
        }

        /// <summary>
        /// Types into the Inner child of the row, for example into A/B/auth_field_login/Inner when
        /// the row's path is A/B/auth_field_login.
        /// </summary>
        private static void Type(string row, string text) => Do("type " + Below(row, "Inner") + " " + text);

        /// <summary>Waits for the server's answers, then reads the status line.</summary>
        private static void Status(string text, float seconds = 5f) =>
            Assert.True(PlayerLoop.RunUntil(() => Line("Status").EndsWith("text \"" + text + "\""), seconds), Line("Status"));

        /// <summary>The path of a child of the active object with that name (the player's commands take whole paths).</summary>
        private static string Below(string name, string child)
        {
            // The child's name is the last segment, and each ancestor's name is put in front of
            // it.
            string path = child;
            for (Transform t = Commands.Find(name).transform; t != null; t = t.parent)
            {
                // Walking up from the object to the root: for a row at Root/Panel/Row this gives
                // Panel/Row/Inner after two steps and Root/Panel/Row/Inner at the end.
                path = t.name + "/" + path;
            }
            return path;
        }
    }
}
