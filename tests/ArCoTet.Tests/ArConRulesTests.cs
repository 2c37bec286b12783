/*
 * Checks rules behind the ArCon scene's HUD and sharing: the coin-award clock, when the
 * competition HUD refreshes, building and decoding share links, upper-menu layout per orientation,
 * and the gear icon's coverage. Most tests call static helpers directly. The restart test observes
 * a score in a first run, then a higher one after a restart, so the stored clock must carry over.
 */
using System;
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    public class ArConRulesTests
    {
        [Fact]
        public void TheCoinClockStampsOnlyARiseOverAKnownScore()
        {
            var then = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var now = then.AddHours(5);

            // Step takes the previous score and stamp, the new score and the current time. With no
            // known score it only records 10. A rise from 10 to 12 stamps now. A drop to 8 records
            // 8 but keeps the old stamp. A zero score leaves both unchanged.
            CoinAwardRecency.Step(null, null, 10, now, out long? score, out DateTime? at);
            Assert.Equal((10L, (DateTime?)null), (score.Value, at));
            CoinAwardRecency.Step(10, then, 12, now, out score, out at);
            Assert.Equal((12L, (DateTime?)now), (score.Value, at));
            CoinAwardRecency.Step(12, then, 8, now, out score, out at);
            Assert.Equal((8L, (DateTime?)then), (score.Value, at));
            CoinAwardRecency.Step(12, then, 0, now, out score, out at);
            Assert.Equal((12L, (DateTime?)then), (score.Value, at));
        }

        [Fact]
        public void TheCoinClockSurvivesARestart() => Sandbox.Restarts(static () => Assert.Null(CoinAwardRecency.Observe(10)), static () =>
        {
            // The first run recorded 10 with no stamp, so 15 after the restart is a rise and is
            // stamped with about the current time.
            DateTime? risen = CoinAwardRecency.Observe(15);
            Assert.InRange(DateTime.UtcNow - risen.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        });

        [Theory]
        [InlineData(true, false, true, true, true)]
        [InlineData(true, true, false, true, true)]
        [InlineData(true, true, true, true, false)]
        [InlineData(false, false, false, true, false)]
        [InlineData(true, false, false, false, false)]
        public void TheCompetitionHudRefreshesWhenComingOnlineAfterStartup(bool online, bool initialized, bool wasOnline, bool startupComplete, bool expected)
        {
            Assert.Equal(expected, CompetitionHudRefresh.ShouldRefreshOnOnlineChange(online, initialized, wasOnline, startupComplete));
        }

        [Theory]
        [InlineData("", "empty")]
        [InlineData("https://games.example/arcotet/play/current?x=1", "no_g_param")]
        [InlineData("g=W10", "invalid_decoded_json")]
        public void UndecodableShareInputsSayWhy(string input, string error)
        {
            Assert.False(GameShareCodec.TryDecodeToJson(input, out string json, out string reason));
            Assert.Null(json);
            Assert.Equal(error, reason);
        }

        [Fact]
        public void ShortAndListLinksAreRecognisedIncludingTheLegacyShortName()
        {
            // Building trims the code and extraction returns it from the query. A short parameter
            // after other parameters is still found, and text with no query gives null.
            Assert.Equal("ab c", GameShareCodec.ExtractShortParam(GameShareCodec.BuildShortShareUrl(" ab c ")));
            Assert.Equal("xyz", GameShareCodec.ExtractShortParam("https://h/p?x=1&short=xyz"));
            Assert.Equal("L1", GameShareCodec.ExtractGameListIdParam(GameShareCodec.BuildGameListHostedShareUrl("L1")));
            Assert.Null(GameShareCodec.ExtractShortParam("no query"));
        }

        [Fact]
        public void UpperMenuUserLabelKeepsClearOfTheCameraBandInPortrait()
        {
            // The test reads the returned vector as start (x) and end (y). In landscape the slot
            // starts before the camera band ends and stops no later than the mailbox slot starts.
            // In portrait it starts exactly where the camera band ends.
            Vector2 landscape = UpperMenuLevelLayout.UserSlot(1920, 100, false);
            Vector2 portrait = UpperMenuLevelLayout.UserSlot(1080, 100, true);
            Assert.True(landscape.x < UpperMenuLevelLayout.CameraClearEndFraction);
            Assert.True(landscape.y <= UpperMenuActionLayout.MailboxSlot.x);
            Assert.Equal(UpperMenuLevelLayout.CameraClearEndFraction, portrait.x);
            Assert.True(portrait.y >= portrait.x);
        }

        [Theory]
        [InlineData(1080, 1920, true, false, true)]
        [InlineData(1080, 1920, false, true, true)]
        [InlineData(1080, 1920, false, false, false)]
        [InlineData(1920, 1080, true, true, false)]
        public void ThePortraitDropdownIsForTallTouchScreens(int width, int height, bool mobile, bool coarse, bool expected)
        {
            Assert.Equal(expected, UpperMenuPortraitLayout.ShouldUsePortraitDropdown(width, height, mobile, coarse));
        }

        [Fact]
        public void TheGearIconIsARingWithAHoleAndTransparentOutside()
        {
            // Coverage is sampled with one pixel of a 48-pixel icon, along one axis from the
            // centre: 0 is the hole, 0.5 is fully covered, and 1 lies outside.
            float pixel = 1f / 48f;
            Assert.Equal(0f, ArConGearIcon.Coverage(0f, 0f, pixel));
            Assert.Equal(1f, ArConGearIcon.Coverage(0.5f, 0f, pixel));
            Assert.Equal(0f, ArConGearIcon.Coverage(1f, 0f, pixel));
        }
    }
}
