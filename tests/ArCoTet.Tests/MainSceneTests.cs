/*
 * Drives the main scene end to end with player commands (click, key, type, link, focus) against a
 * server started in-process, with most tests inside a fresh sandbox. The MainScene helpers take
 * the game through its first-run dialogs. Tests then set the license tier, saved settings, launch
 * URL or server state directly, and assert on the dispatcher's controller objects, its state and
 * the dump's text. Waits run the player loop until a condition holds or the timeout passes.
 */
using ArCoTet.GameServer;
using ArCoTet.Player;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;
using static ArCoTet.Tests.MainScene;

namespace ArCoTet.Tests
{
    /// <summary>The main scene as the player builds it, driven by the player's commands against the server stand-in.</summary>
    public class MainSceneTests
    {
        [Fact]
        public void AFirstStartAsksLanguageAgreementAndNameAndASecondStartGoesStraightToTheGameInThatLanguage()
        {
            // Started outside the sandboxed bodies, so the first start and the restart reach the
            // same server and its accounts.
            using var server = Server.Start();
            // Both bodies share one data folder, so the restart finds what the first start saved.
            Sandbox.Restarts(static () =>
            {
                DispatcherScript disp = FirstStart("de");
                Assert.True(disp.GameControllerGO.activeSelf && disp.GameControllerSCR.MyGameLogic.CurrentGame != null);
                string dump = Dump();
                // The user label shows the typed name plus # and four digits.
                Assert.Matches("Bar/Text/User .* text \"ann#\\d{4}\"", dump);
                Assert.Matches("Bar/Text/Level .* text \"Stufe 1\"", dump);
                Assert.Matches("Bar/OnlineStatus/Label .* text \"Online\"", dump);
            }, static () =>
            {
                Restart();
                // The restart skips the language dialog, so this code must come from the saved
                // choice.
                Assert.Equal("de", HexLocalization.CurrentLanguageCode);
                Assert.Matches("Bar/Text/User .* text \"ann#\\d{4}\"", Dump());
            });
        }

        [Fact]
        public void EachUpperBarButtonOpensItsScreenAndEscapeReturnsToTheGame() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            // Each button is paired with the controller object it must activate while the game
            // object is inactive.
            foreach ((string button, GameObject screen) in new[]
                { ("MenuButton", disp.MenuControllerGO), ("SettingsButton", disp.SettingsControllerGO), ("LoginButton", disp.LoginProfileControllerGO) })
            {
                Do("click " + button);
                Assert.True(screen.activeSelf && !disp.GameControllerGO.activeSelf, button);
                Do("key Escape");
                Assert.True(!screen.activeSelf && disp.GameControllerGO.activeSelf, button);
            }
            Do("click GameManagerButton");
            Assert.True(disp.MenuControllerSCR.userGamesPanel.IsPanelOpen);
            disp.MenuControllerSCR.userGamesPanel.ClosePanel();
            Do("click MailboxButton");
            // The mailbox may take several frames to appear, hence the five-second wait.
            Assert.True(PlayerLoop.RunUntil(() => disp.IsCompetitionMailboxVisible, 5f));
        });

        [Fact]
        public void TheAgreementsLoginOpensTheAccountScreenWhoseBackShowsTheAgreementAgainAndCancelQuits() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            // With the language marked as chosen, the start begins at the device agreement.
            FirstRunLanguageService.MarkSelected();
            DispatcherScript disp = Start();
            WaitFor("device_agreement_agree");
            Do("click auth_login");
            Assert.True(disp.LoginProfileControllerGO.activeSelf);
            Do("click auth_back");
            WaitFor("device_agreement_agree");
            Assert.False(disp.LoginProfileControllerGO.activeSelf);
            Do("click agreement_cancel");
            Assert.True(PlayerLoop.RunUntil(() => PlayerLoop.QuitRequested, 5f));
        });

        [Fact]
        public void OnTheFreeTierTheOnlineWallStandsWhileTheServerIsAwayAndLiftsWhenItIsBack() => Sandbox.Run(static () =>
        {
            // Not under using: this host is stopped partway, and a new one takes over its port.
            ServerHost server = Server.Start();
            FirstStart();
            // Forced to Free after the first start, since the online wall is checked on that tier.
            LicenseService.SetTestTier(LicenseTier.Free);
            server.Stop();
            WaitFor("OnlineRequiredPanel");
            using ServerHost back = ServerHost.Start(server.Port);
            Assert.True(PlayerLoop.RunUntil(() => Commands.Find("OnlineRequiredPanel") == null, 15f));
            Assert.Matches("Bar/OnlineStatus/Label .* text \"Online\"", Dump());
        });

        [Fact]
        public void TheMainMenuPlaysLocksPaidModesOnTheFreeTierShowsTheVersionAndQuitsBehindTheCurtain() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            // On Free, show-solution and creator-player must both raise the lock prompt.
            LicenseService.SetTestTier(LicenseTier.Free);
            Do("click MenuButton", "click B_BackToGame");
            Assert.True(disp.GameControllerGO.activeSelf && !disp.MenuControllerGO.activeSelf);
            Game before = disp.GameControllerSCR.MyGameLogic.CurrentGame;
            Do("click MenuButton", "click B_NewGame");
            Assert.Equal((MainStateType.InGame, GameModeType.Hexplayer), (disp.MainState, disp.GameMode));
            Assert.NotSame(before, disp.GameControllerSCR.MyGameLogic.CurrentGame);
            Assert.True(disp.GameControllerGO.activeSelf);

            Do("click MenuButton", "click B_ShowSolution");
            AssertLocked();
            Assert.False(disp.GameControllerSCR.MyGameLogic.IsShowSolutionMode);
            // AssertLocked closed the first prompt, so this one is raised anew, and the mode must
            // stay Hexplayer.
            Do("click B_CreatorPlayer");
            Assert.NotNull(Commands.Find("FeatureLockedPanel"));
            Assert.Equal(GameModeType.Hexplayer, disp.GameMode);
            Do("click FeatureLockedAbout");
            Assert.Contains("text \"Version " + BuildInfo.VersionLabel + " (" + BuildInfo.BuildLabel + ")\"", Dump());
            Do("key Escape");
            Assert.Null(Commands.Find("AboutPanel"));
            Do("click B_Quit");
            Assert.NotNull(Commands.Find("Curtain"));
            Assert.True(PlayerLoop.RunUntil(() => PlayerLoop.QuitRequested, 5f));
        });

        [Fact]
        public void AGameLinkAtLaunchOpensThatGameAndLinksWhileRunningResolveAShortLinkAndOpenAnInvite() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            // A launch URL set before the first start lets the link own the first screen, which
            // FirstStart allows for; its game's first t entry ends in 10.
            Application.absoluteURL = GameShareCodec.BuildShareUrl("{\"t\":[[0,0,10]],\"s\":[[1,0,4],[0,1,6]]}");
            DispatcherScript disp = FirstStart();
            Assert.True(PlayerLoop.RunUntil(() => Target(disp) == 10, 5f));

            UrlShortsApi.CreateResult created = null;
            // The short link is made on the server directly for a game whose target is 12, then
            // opened while the game runs.
            Server.Run(UrlShortsApi.Create("?" + GameShareCodec.ExtractQueryTarget(
                GameShareCodec.BuildShareUrl("{\"t\":[[0,0,12]],\"s\":[[1,0,4],[0,1,8]]}")), (r, c) => created = c));
            Do("link " + GameShareCodec.BuildShortShareUrl(created.short_id));
            Assert.True(PlayerLoop.RunUntil(() => Target(disp) == 12, 5f));

            // A link whose query carries a t value opens the tournament join dialog.
            Do("link https://games.example/arcotet/play/current?t=FRIDAY42");
            Assert.True(disp.Tournaments.Join.IsOpen);
        });

        /// <summary>
        /// The third number of the current game's first t entry; this assumes such an entry exists.
        /// </summary>
        private static int Target(DispatcherScript disp) => disp.GameControllerSCR.MyGameLogic.CurrentGame.t[0][2];

        [Fact]
        public void LosingFocusSyncsTheAccountAndALoginElsewhereSignsThisGameOutToTheAccountScreen() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            Server.Register("bob");
            Do("click LoginButton");
            AccountScreenTests.LogIn("bob");
            Assert.Matches("Bar/Text/User .* text \"bob\"", Dump());
            Do("key Escape");

            // Saving a changed level queues a sync, which shows as a pending count above zero.
            disp.MyUserConf.MyGameSettings.CurrentGameLevel = 4;
            disp.MyUserConf.SaveGameSettings();
            Assert.True(UserSyncService.PendingCount > 0);
            Do("focus off");
            // Sooner than the 2 s that an edit waits before it syncs by itself.
            Assert.True(PlayerLoop.RunUntil(() => UserSyncService.PendingCount == 0, 1.5f));

            // The same account logs in from another device id, taking over the session.
            Assert.True(Server.Login("bob", Server.Password("bob"), "elsewhere").Success);
            // Regaining and then losing focus makes the game sync again, and that sync meets the
            // taken session.
            Do("focus on", "focus off");
            // The message is read through the localization, so the check holds in any language.
            Assert.True(PlayerLoop.RunUntil(() => Dump().Contains(HexLocalization.Get("auth.status_session_taken_over")), 10f));
            Assert.True(!AuthSession.Instance.IsLoggedIn && disp.LoginProfileControllerGO.activeSelf);
        });
    }
}
