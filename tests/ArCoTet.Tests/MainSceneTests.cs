using System.IO;
using ArCoTet.GameServer;
using ArCoTet.Player;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    /// <summary>The main scene as the player builds it, driven by the player's commands against the server stand-in.</summary>
    public class MainSceneTests
    {
        internal static void Do(string command) => Commands.Execute(command, TextWriter.Null);

        internal static string Dump()
        {
            var output = new StringWriter();
            Commands.Dump(output);
            return output.ToString();
        }

        internal static void WaitFor(string name, float seconds = 15f) =>
            Assert.True(PlayerLoop.RunUntil(() => Commands.Find(name) != null, seconds), name + " did not show");

        internal static DispatcherScript Start()
        {
            Assert.True(Scenes.Build(Scenes.Main));
            return Commands.Find("Dispatcher").GetComponent<DispatcherScript>();
        }

        /// <summary>A first start through its dialogs (language, device agreement, player name) and the tutorial's steps
        /// until the game runs.</summary>
        internal static DispatcherScript FirstStart(string language = "en")
        {
            DispatcherScript disp = Start();
            WaitFor("Language_" + language);
            Do("click Language_" + language);
            WaitFor("device_agreement_agree");
            Do("click device_agreement_agree");
            WaitFor("ShortName");
            Do("type ShortName ann");
            Do("click Confirm");
            // The first-run tutorial's steps, unless a launch link owns the first screen.
            while (PlayerLoop.RunUntil(() => disp.IsStartupComplete || Commands.Find("tutorial_next") != null, 15f)
                && !disp.IsStartupComplete)
            {
                Do("click tutorial_next");
            }
            Assert.True(disp.IsStartupComplete);
            return disp;
        }

        [Fact]
        public void AFirstStartAsksLanguageAgreementAndNameAndASecondStartGoesStraightToTheGameInThatLanguage()
        {
            using var server = Server.Start();
            string dir = Sandbox.NewDataDir();
            Sandbox.Run(static () =>
            {
                DispatcherScript disp = FirstStart("de");
                Assert.True(disp.GameControllerGO.activeSelf && disp.GameControllerSCR.MyGameLogic.CurrentGame != null);
                string dump = Dump();
                Assert.Matches("Bar/Text/User .* text \"ann#\\d{4}\"", dump);
                Assert.Matches("Bar/Text/Level .* text \"Stufe 1\"", dump);
                Assert.Matches("Bar/OnlineStatus/Label .* text \"Online\"", dump);
            }, dir);
            Sandbox.Run(static () =>
            {
                DispatcherScript disp = Start();
                Assert.True(PlayerLoop.RunUntil(() => disp.IsStartupComplete, 15f));
                Assert.Equal("de", HexLocalization.CurrentLanguageCode);
                Assert.Matches("Bar/Text/User .* text \"ann#\\d{4}\"", Dump());
            }, dir);
        }

        [Fact]
        public void EachUpperBarButtonOpensItsScreenAndEscapeReturnsToTheGame() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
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
            Assert.True(PlayerLoop.RunUntil(() => disp.IsCompetitionMailboxVisible, 5f));
        });

        [Fact]
        public void TheAgreementsLoginOpensTheAccountScreenWhoseBackShowsTheAgreementAgainAndCancelQuits() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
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
            ServerHost server = Server.Start();
            FirstStart();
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
            LicenseService.SetTestTier(LicenseTier.Free);
            Do("click MenuButton");
            Do("click B_BackToGame");
            Assert.True(disp.GameControllerGO.activeSelf && !disp.MenuControllerGO.activeSelf);
            Game before = disp.GameControllerSCR.MyGameLogic.CurrentGame;
            Do("click MenuButton");
            Do("click B_NewGame");
            Assert.Equal((MainStateType.InGame, GameModeType.Hexplayer), (disp.MainState, disp.GameMode));
            Assert.NotSame(before, disp.GameControllerSCR.MyGameLogic.CurrentGame);
            Assert.True(disp.GameControllerGO.activeSelf);

            Do("click MenuButton");
            Do("click B_ShowSolution");
            Assert.NotNull(Commands.Find("FeatureLockedPanel"));
            Do("click FeatureLockedClose");
            Assert.False(disp.GameControllerSCR.MyGameLogic.IsShowSolutionMode);
            Do("click B_CreatorPlayer");
            Assert.NotNull(Commands.Find("FeatureLockedPanel"));
            Assert.Equal(GameModeType.Hexplayer, disp.GameMode);
            Do("click FeatureLockedAbout");
            Assert.Contains("text \"Version " + BuildInfo.VersionLabel + " (" + BuildInfo.BuildLabel + ")\"", Dump());
            Do("key Escape");
            Assert.Null(Commands.Find("AboutPanel"));

            Do("click B_Tutorial");
            Assert.Equal(GameModeType.Tutorial, disp.GameMode);
            Do("click MenuButton");
            Do("click B_Quit");
            Assert.NotNull(Commands.Find("Curtain"));
            Assert.True(PlayerLoop.RunUntil(() => PlayerLoop.QuitRequested, 5f));
        });

        [Fact]
        public void AGameLinkAtLaunchOpensThatGameAndLinksWhileRunningResolveAShortLinkAndOpenAnInvite() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Application.absoluteURL = GameShareCodec.BuildShareUrl("{\"t\":[[0,0,10]],\"s\":[[1,0,4],[0,1,6]]}");
            DispatcherScript disp = FirstStart();
            Assert.Equal(10, Target(disp));

            UrlShortsApi.CreateResult created = null;
            Server.Run(UrlShortsApi.Create("?" + GameShareCodec.ExtractQueryTarget(
                GameShareCodec.BuildShareUrl("{\"t\":[[0,0,12]],\"s\":[[1,0,4],[0,1,8]]}")), (r, c) => created = c));
            Do("link " + GameShareCodec.BuildShortShareUrl(created.short_id));
            Assert.True(PlayerLoop.RunUntil(() => Target(disp) == 12, 5f));

            Do("link https://games.example/arcotet/play/current?t=FRIDAY42");
            Assert.True(disp.Tournaments.Join.IsOpen);
        });

        private static int Target(DispatcherScript disp) => disp.GameControllerSCR.MyGameLogic.CurrentGame.t[0][2];

        internal const string LoginForm = "Dispatcher/LoginProfileController/VirtualScreenLoginContent/LoginScroll/Viewport/Content/LoginForm/";

        [Fact]
        public void LosingFocusSyncsTheAccountAndALoginElsewhereSignsThisGameOutToTheAccountScreen() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            Server.Register("bob");
            Do("click LoginButton");
            Do("type " + LoginForm + "auth_field_login/Inner bob");
            Do("type " + LoginForm + "auth_field_password/Inner " + Server.Password("bob"));
            Do("click " + LoginForm + "auth_login");
            // The login's last step, after its sync (leaving the screen earlier would stop that sync).
            Assert.True(PlayerLoop.RunUntil(() => Dump().Contains(HexLocalization.Get("auth.status_logged_in")), 10f));
            Assert.Matches("Bar/Text/User .* text \"bob\"", Dump());
            Do("key Escape");

            disp.MyUserConf.MyGameSettings.CurrentGameLevel = 4;
            disp.MyUserConf.SaveGameSettings();
            Assert.True(UserSyncService.PendingCount > 0);
            Do("focus off");
            // Sooner than the 2 s that an edit waits before it syncs by itself.
            Assert.True(PlayerLoop.RunUntil(() => UserSyncService.PendingCount == 0, 1.5f));

            var elsewhere = new ApiLoginRequest { login = "bob", password = Server.Password("bob"), device_id = "elsewhere" };
            Assert.True(Server.Call(cb => GServerAPIClient.PostJson("/auth/login", JsonUtility.ToJson(elsewhere), cb, false)).Success);
            Do("focus on");
            Do("focus off");
            Assert.True(PlayerLoop.RunUntil(() => Dump().Contains(HexLocalization.Get("auth.status_session_taken_over")), 10f));
            Assert.True(!AuthSession.Instance.IsLoggedIn && disp.LoginProfileControllerGO.activeSelf);
        });
    }
}
