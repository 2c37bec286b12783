using System.IO;
using System.Linq;
using ArCoTet.Player;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    /// <summary>The main scene as the player builds it, and the player's commands that drive it and read its dump.</summary>
    public static class MainScene
    {
        /// <summary>Runs player commands that must each find what they act on.</summary>
        public static void Do(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string command in commands)
            {
                Commands.Execute(command, output);
            }
            // Any text a command writes counts as a failure, so each command in the list must run
            // without writing anything.
            Assert.Equal("", output.ToString());
        }

        /// <summary>The player's dump command (after which, as after every command, a few frames run).</summary>
        public static string Dump()
        {
            var output = new StringWriter();
            Commands.Execute("dump", output);
            return output.ToString();
        }

        /// <summary>The dump's line of the active object with that name (or end of path).</summary>
        public static string Line(string name) => Dump().Split('\n').First(l => l.Contains("/" + name + " ("));

        /// <summary>
        /// Polls the player loop until an object of that name can be found, and fails if that takes
        /// longer than the given seconds.
        /// </summary>
        public static void WaitFor(string name, float seconds = 15f) =>
            Assert.True(PlayerLoop.RunUntil(() => Commands.Find(name) != null, seconds), name + " did not show");

        /// <summary>The feature-locked prompt shows; then it is closed.</summary>
        public static void AssertLocked()
        {
            // The title text ends the dump line, so EndsWith checks the whole title.
            Assert.EndsWith("text \"Feature locked\"", Line("FeatureLockedPanel/Title"));
            Do("click FeatureLockedClose");
        }

        public static DispatcherScript Start()
        {
            // A failed build stops the test here rather than later at Find.
            Assert.True(Scenes.Build(Scenes.Main));
            return Commands.Find("Dispatcher").GetComponent<DispatcherScript>();
        }

        /// <summary>A first start through its dialogs (language, device agreement, player name) and the tutorial's steps
        /// until the game runs.</summary>
        public static DispatcherScript FirstStart(string language = "en")
        {
            DispatcherScript disp = Start();
            WaitFor("Language_" + language);
            Do("click Language_" + language);
            WaitFor("device_agreement_agree");
            Do("click device_agreement_agree");
            WaitFor("ShortName");
            Do("type ShortName ann"); // typing ends with Enter, which submits the name
            // The first-run tutorial's steps, unless a launch link owns the first screen.
            while (PlayerLoop.RunUntil(() => disp.IsStartupComplete || Commands.Find("tutorial_next") != null, 15f)
                && !disp.IsStartupComplete)
            {
                Do("click tutorial_next");
            }
            // Each pass waits up to 15 s for either the game or another tutorial step. A timeout
            // ends the loop, and this assert then fails.
            Assert.True(disp.IsStartupComplete);
            return disp;
        }

        /// <summary>A later start: it runs to the game by itself.</summary>
        public static DispatcherScript Restart()
        {
            DispatcherScript disp = Start();
            // No dialogs are shown: the language, agreement and name saved by a first start carry
            // this start straight to the game.
            Assert.True(PlayerLoop.RunUntil(() => disp.IsStartupComplete, 15f));
            return disp;
        }
    }
}
