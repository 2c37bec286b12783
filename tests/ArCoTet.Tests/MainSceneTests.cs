using System.IO;
using ArCoTet.Player;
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
            WaitFor("tutorial_next");
            for (int step = 0; step < 4; step++)
            {
                Do("click tutorial_next");
            }
            Assert.True(PlayerLoop.RunUntil(() => disp.IsStartupComplete, 15f));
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
                Assert.True(disp.GameControllerGO.activeSelf);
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
    }
}
