/*
 * Checks GameSettings as data. It must round-trip through Unity's JsonUtility, also when the
 * source-value limits are stored under the older seed field names. The licensed getters must fall
 * back to defaults on the free tier. The GameSettingsPlayerPrefs snapshot must compare, restore
 * and merge JSON fields. The license tier is global, so the test that sets it resets it in a
 * finally block.
 */
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Prefabs;
using Assets.Scripts.Scenes.ArCon;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    public class SettingsDataTests
    {
        [Fact]
        public void SettingsSurviveJsonUtilityIncludingTheOldSeedNames()
        {
            var settings = new GameSettings { MinSourceValue = 3, MaxSourceValue = 9, LanguageCode = "de", ShareFormat = GameShareFormat.Base64Url };
            settings.SetNumberSetCode("Z2+Z3");
            // The entry is changed on a local copy and then stored back under the same key, so the
            // dictionary holds the edited key map.
            ChoiceFieldStruct keypad = settings.ChoiceFields["TETPLAYER"];
            // Alpha1 is placed at row 1, column 2 with the label "Seed". After the round trip the
            // position survives, but the label comes back as the default "1".
            keypad.KeysAndTexts = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)>(keypad.KeysAndTexts) { [KeyCode.Alpha1] = (1, 2, "Seed") };
            settings.ChoiceFields["TETPLAYER"] = keypad;
            settings.HexaTypesColors = new Dictionary<HexaState, HexaTextAttr>(settings.HexaTypesColors)
            {
                [HexaState.Error] = new HexaTextAttr(Color.red, Color.white, Color.black, true, false, true, false),
            };
            string json = JsonUtility.ToJson(settings);

            // The first pass reads the JSON as written. The second reads a copy with
            // MinSourceValue and MaxSourceValue renamed to MinSeedValue and MaxSeedValue. Both
            // must come back as 3 and 9.
            foreach (string stored in new[] { json, json.Replace("\"MinSourceValue\"", "\"MinSeedValue\"").Replace("\"MaxSourceValue\"", "\"MaxSeedValue\"") })
            {
                GameSettings back = JsonUtility.FromJson<GameSettings>(stored);
                Assert.Equal((3, 9, "de", GameShareFormat.Base64Url), (back.MinSourceValue, back.MaxSourceValue, back.LanguageCode, back.ShareFormat));
                Assert.Equal(("Z2+Z3", NumberSignMode.NonNegative), (back.NumberSetCode, back.NumberSignMode));
                Assert.Equal((1, 2, "1"), back.ChoiceFields["TETPLAYER"].KeysAndTexts[KeyCode.Alpha1]); // moved key, default label
                // Eight entries come back, so the choice fields other than the edited TETPLAYER
                // one are present after deserialization.
                Assert.Equal(8, back.ChoiceFields.Count);
                Assert.True(back.HexaTypesColors[HexaState.Error].Underline);
                // Changing was left as copied from the defaults, and its background must come back
                // as (1, 1, 0.6, 1).
                Assert.Equal(new Color(1, 1, 0.6f, 1), back.HexaTypesColors[HexaState.Changing].BackgroundColor);
            }
        }

        [Fact]
        public void LicensedReadersGiveTheDefaultsOnTheFreeTier()
        {
            // Each value differs from the free default, so the free tier visibly replaces it. For
            // example, MaxSourceValue 3 reads as 7 and MaxTargetValue 50 reads as 100, while on
            // Master the stored values pass through unchanged.
            var settings = new GameSettings
            {
                NumberSetCode = "Z2+Z3",
                NumberRepresentation = NumberRepresentationPreference.Base16C2,
                ShareFormat = GameShareFormat.Base64Url,
                TargetingMode = TargetingMode.ValueOnly,
                MaxSourceValue = 3,
                MaxTargetValue = 50,
            };
            try
            {
                LicenseService.SetTestTier(LicenseTier.Free);
                Assert.Equal(("Z", "10", GameShareFormat.Classic, TargetingMode.ValueAndPosition, 7, 100),
                    (settings.LicensedNumberSetCode, settings.LicensedNumberRepresentationCode, settings.LicensedShareFormat,
                     settings.LicensedTargetingMode, settings.EffectiveMaxSourceValue(), settings.EffectiveMaxTargetValue()));
                LicenseService.SetTestTier(LicenseTier.Master);
                Assert.Equal(("Z2+Z3", "16C2", GameShareFormat.Base64Url, TargetingMode.ValueOnly, 3, 50),
                    (settings.LicensedNumberSetCode, settings.LicensedNumberRepresentationCode, settings.LicensedShareFormat,
                     settings.LicensedTargetingMode, settings.EffectiveMaxSourceValue(), settings.EffectiveMaxTargetValue()));
            }
            finally
            {
                // Puts the global tier back so that later tests do not run under the tier set
                // here.
                LicenseService.ResetForTests();
            }
        }

        [Fact]
        public void PlayerPrefsRestoreTheBaselineAndMergeOnlyTheSyncedKeys()
        {
            var settings = new GameSettings();
            // The snapshot of untouched default settings, taken before any edit.
            var baseline = GameSettingsPlayerPrefs.FromGameSettings(settings);
            settings.CurrentGameLevel = 4;
            settings.SetNumberSetCode("N");
            var edited = GameSettingsPlayerPrefs.FromGameSettings(settings);
            Assert.False(baseline.Matches(edited));
            // The level and the number set both change what games get generated, so this pair of
            // snapshots counts as affecting them.
            Assert.True(baseline.AffectsGeneratedGame(edited));

            // ApplyTo writes the baseline back into settings, undoing level 4 and the set N.
            baseline.ApplyTo(settings);
            Assert.True(baseline.Matches(GameSettingsPlayerPrefs.FromGameSettings(settings)));

            JObject synced = edited.ToJObject();
            // SetNumberSetCode("N") also changed NumberSignMode, which the JSON holds as the
            // number 2.
            Assert.Equal(2, (int)synced["NumberSignMode"]);
            var merged = GameSettingsPlayerPrefs.FromGameSettings(settings);
            // Populate overwrites only the two given keys. The language becomes "ru" and the
            // synced level 4 comes in, while NumberSetCode keeps the restored "Z".
            merged.Populate(new JObject { ["LanguageCode"] = "ru", ["CurrentGameLevel"] = synced["CurrentGameLevel"] });
            Assert.Equal(("ru", 4, "Z"), (merged.LanguageCode, merged.CurrentGameLevel, merged.NumberSetCode));
        }
    }
}
