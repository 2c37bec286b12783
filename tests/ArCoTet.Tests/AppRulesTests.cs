/*
 * Checks app rules that need no scene. These cover license tiers and feature codes, parsing and
 * cycling of game logic kinds, the fixed current logic of this build, and how build info tells
 * beta from release. The last test rewrites a private static branch field through reflection and
 * runs in the sandbox.
 */
using System.Reflection;
using Assets.Scripts.App;
using Xunit;

namespace ArCoTet.Tests
{
    public class AppRulesTests
    {
        [Fact]
        public void TiersGrantTheirFeaturesAndEveryLowerTiersButNoHigher()
        {
            Assert.True(FeatureCodes.TierIncludes(LicenseTier.Free, Feature.Competitions));
            Assert.False(FeatureCodes.TierIncludes(LicenseTier.Free, Feature.SavingArea));
            Assert.True(FeatureCodes.TierIncludes(LicenseTier.Premium, Feature.SavingArea));
            Assert.False(FeatureCodes.TierIncludes(LicenseTier.Premium, Feature.Editor));
            Assert.True(FeatureCodes.TierIncludes(LicenseTier.Master, Feature.Editor));
            Assert.Equal("share_with_solution", FeatureCodes.ToCode(Feature.ShareWithSolution));
        }

        [Theory]
        [InlineData(" Premium ", LicenseTier.Premium)]
        [InlineData("platinum", LicenseTier.Free)]
        [InlineData(null, LicenseTier.Free)]
        public void UnknownServerTiersNarrowToFree(string code, LicenseTier expected)
        {
            Assert.Equal(expected, FeatureCodes.ParseTier(code));
        }

        [Fact]
        public void LogicKindsParseFromCodesProductNamesAndSchemas()
        {
            // TryParse accepts a padded product name as well as a short code, while FromSchema
            // maps an unrecognised schema to Hex, not Tet.
            Assert.True(GameLogicKindInfo.TryParse(" ArCoTet ", out GameLogicKind kind));
            Assert.Equal(GameLogicKind.Tet, kind);
            Assert.True(GameLogicKindInfo.TryParse("ring", out kind));
            Assert.Equal(GameLogicKind.Ring, kind);
            Assert.False(GameLogicKindInfo.TryParse("gram", out kind));
            Assert.Equal(GameLogicKind.Tet, GameLogicKindInfo.FromSchema(GameApp.GameSchema));
            Assert.Equal(GameLogicKind.Hex, GameLogicKindInfo.FromSchema("unknown.game"));
        }

        [Fact]
        public void EnabledKindsCycleInOrderSkippingDisabledOnesAndAnEmptyMaskMeansAll()
        {
            // Enabled(0) lists Hex, Tet, Ring, and Next walks that order and wraps around. With
            // Hex and Ring enabled, each leads to the other; a null current kind gives the first
            // enabled kind; a zero mask enables all three.
            int hexAndRing = GameLogicKindInfo.HexBit | GameLogicKindInfo.RingBit;
            Assert.Equal(GameLogicKind.Ring, GameLogicKindInfo.Next(hexAndRing, GameLogicKind.Hex));
            Assert.Equal(GameLogicKind.Hex, GameLogicKindInfo.Next(hexAndRing, GameLogicKind.Ring));
            Assert.Equal(GameLogicKind.Tet, GameLogicKindInfo.Next(GameLogicKindInfo.TetBit, null));
            Assert.Equal(new[] { GameLogicKind.Hex, GameLogicKind.Tet, GameLogicKind.Ring }, GameLogicKindInfo.Enabled(0));
        }

        [Fact]
        public void OnlyTetCanBeTheCurrentLogicOfThisBuild()
        {
            // Switching to Hex is refused and Tet stays current; the field key depends on both
            // boolean flags.
            Assert.False(GameApp.TrySetCurrent(GameLogicKind.Hex));
            Assert.Equal(GameLogicKind.Tet, GameApp.Current);
            Assert.True(GameApp.IsSquare);
            Assert.Equal("TETPLAYER_BASE16", GameApp.ChoiceFieldKey(true, true));
            Assert.Equal("TETCREATOR", GameApp.ChoiceFieldKey(false, false));
        }

        [Fact]
        public void OnlyANumericDottedVersionFromOneUpIsARelease() => Sandbox.Run(static () =>
        {
            Assert.True(BuildInfo.IsBetaBuild);
            Assert.False(BuildInfo.IsReleaseBuild);
            Assert.Equal("#20261123080634-323-e807db8", BuildInfo.BuildLabel);

            // BuildInfoData is looked up by name because the stamped branch is a private static
            // field; IsReleaseBuild reads the new value on the next call.
            FieldInfo branch = typeof(BuildInfo).Assembly.GetType("Assets.Scripts.App.BuildInfoData")
                .GetField("StampedBranch", BindingFlags.Static | BindingFlags.NonPublic);
            // Only a dotted version of numeric parts from 1 up counts as a release: 1.2.3 passes,
            // while 0.9, a lone 1, a letter part and a suffix do not.
            foreach (var (version, release) in new[] { ("1.2.3", true), ("0.9", false), ("1", false), ("1.x", false), ("2.0-rc", false) })
            {
                branch.SetValue(null, version);
                Assert.Equal(release, BuildInfo.IsReleaseBuild);
            }
        });
    }
}
