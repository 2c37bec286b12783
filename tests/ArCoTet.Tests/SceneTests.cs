/*
 * Builds single scenes by name in sandboxes and advances the player loop by game time or by frame.
 * It then checks the quit request or the positions printed by the dump command.
 */
using System.IO;
using ArCoTet.Player;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    public class SceneTests
    {
        [Fact]
        public void EndSceneQuitsOneSecondOfGameTimeAfterStart() => Sandbox.Run(static () =>
        {
            Assert.True(Scenes.Build("end"));
            PlayerLoop.RunFor(0.9f);
            Assert.False(PlayerLoop.QuitRequested);
            // 0.9 s plus 0.2 s is 1.1 s, so the one-second quit must land in this second step and
            // not in the first.
            PlayerLoop.RunFor(0.2f);
            Assert.True(PlayerLoop.QuitRequested);
        });

        [Fact]
        public void TestSceneMarkersSitAtTheScreenCornersInWorldCoordinates() => Sandbox.Run(static () =>
        {
            Assert.True(Scenes.Build("test"));
            PlayerLoop.RunFrame();
            var output = new StringWriter();
            Commands.Execute("dump", output);

            // Orthographic size 5 on a 1080 x 1920 screen: half-width 5 * 1080 / 1920 = 2.8125.
            string dump = output.ToString();
            // The dump prints two decimals, so 2.8125 shows as 2.81.
            Assert.Contains("Test/LeftBottom (-2.81, -5.00, -0.10)", dump);
            Assert.Contains("Test/LeftTop (-2.81, 5.00, -0.10)", dump);
            Assert.Contains("Test/RightBottom (2.81, -5.00, -0.10)", dump);
            Assert.Contains("Test/RightTop (2.81, 5.00, -0.10)", dump);
        });
    }
}
