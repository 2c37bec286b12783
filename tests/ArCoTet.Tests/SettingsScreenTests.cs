/*
 * Drives the settings screen through text commands (click, type, key) and reads single lines of
 * the scene dump to check what is shown. The tests check that each control writes its GameSettings
 * field and that the number-set dialog composes a code. They check that Save persists across a
 * restart and starts a new game, and that Cancel and Escape roll back to the values from when the
 * screen opened. They also check that Reset holds the defaults only until saved, and that paid
 * controls are locked on the free tier. The last test calls the static new-game decision directly,
 * with no scene.
 */
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Xunit;
using static ArCoTet.Tests.MainScene;

namespace ArCoTet.Tests
{
    /// <summary>The settings screen, opened from the upper bar of the main scene.</summary>
    public class SettingsScreenTests
    {
        [Fact]
        public void EachControlChangesItsSettingTheNumberSetDialogBuildsACodeAndSaveKeepsThemAcrossARestart()
        {
            // Started outside Restarts so that both launches talk to the same server.
            using var server = Server.Start();
            Sandbox.Restarts(static () =>
            {
                // Premium is set so the paid controls (hexadecimal, value-only targeting, Base64
                // links, max source value) take the new values instead of showing the locked
                // prompt.
                LicenseService.SetTestTier(LicenseTier.Premium);
                DispatcherScript disp = FirstStart();
                Do("click SettingsButton");
                Do("type GameLevelDropdown 3");
                Do("type NumberRepresentationDropdown Hexadecimal");
                Do("type HighlightDisabledCellsDropdown Yes");
                Do("type RequireTargetNumberDropdown Value only");
                Do("type BaselessCellsDropdown Allow");
                // Choosing "Block" in this dropdown is stored as
                // ContradictingCellTreatment.Disable, as the assertion below shows.
                Do("type ContradictingCellsDropdown Block");
                Do("type ShareFormatDropdown Compact link (Base64)");
                Do("type MaxSourceValue 9");
                Do("type BackgroundMusicVolume 40");
                Do("type SoundEffectsVolume 30");
                // The controls write into the live settings while the screen is still open, before
                // any Save.
                GameSettings s = disp.MyUserConf.MyGameSettings;
                Assert.Equal((3, NumberRepresentationPreference.Base16, true, TargetingMode.ValueOnly, BaselessCellTreatment.Allow,
                    ContradictingCellTreatment.Disable, GameShareFormat.Base64Url, 40, 30),
                    (s.CurrentGameLevel, s.NumberRepresentation, s.HighlightDisabledCells, s.TargetingMode, s.BaselessCellTreatment,
                     s.ContradictingCellTreatment, s.ShareFormat, s.BackgroundMusicVolumePercent, s.SoundEffectsVolumePercent));
                Assert.EndsWith("text \"40%\"", Line("BackgroundMusicVolumeValue"));
                // The volumes reach the audio controller at once.
                Assert.Contains("audio BackgroundMusic volume 0.40", Dump());
                Assert.Contains("volume 0.30", Dump());

                Do("click NumberSetButton");
                // Choosing a direct sum with Z3 and Z4 previews the code Z3+Z4 with 3 × 4 = 12
                // elements.
                Do("click KindDropdown#Direct sum Zm+Zn", "click Param1Dropdown#Z3", "click Param2Dropdown#Z4");
                Assert.EndsWith("text \"Z3+Z4 — Direct sum, 12 elements\"", Line("Preview"));
                Do("click Apply");
                Assert.EndsWith("text \"Z3+Z4\"", Line("NumberSetButton/Label"));
                // A finite set is shown in decimal only.
                Assert.Contains("dropdown 0 \"Decimal\" [Decimal] (disabled)", Line("NumberRepresentationDropdown"));

                // The language switch relabels the screen at once, so the title is already German
                // before saving.
                Do("type LanguageDropdown Deutsch");
                Assert.EndsWith("text \"Einstellungen\"", Line("Title"));
                // Kept so that the assertion after Save can show the current game was replaced by
                // a new one.
                Game before = disp.GameControllerSCR.MyGameLogic.CurrentGame;
                Do("click SaveButton");
                Assert.False(disp.SettingsControllerGO.activeSelf);
                Assert.NotSame(before, disp.GameControllerSCR.MyGameLogic.CurrentGame);
                // The target info bar shows the saved level 3 as L3.
                Assert.EndsWith("text \"L3\"", Line("TargetInfoBar/Bar/Level"));
            }, static () =>
            {
                // Second launch: the reopened controls must show the saved values, including the
                // German label of the share format.
                Restart();
                Do("click SettingsButton");
                foreach ((string control, string shown) in new[] { ("LanguageDropdown", "\"Deutsch\""), ("GameLevelDropdown", "\"3\""),
                    ("NumberSetButton/Label", "\"Z3+Z4\""), ("MaxSourceValue", "\"9\""), ("BackgroundMusicVolume", "slider 40"), ("ShareFormatDropdown", "\"Kompakter Link (Base64)\"") })
                {
                    Assert.Contains(shown, Line(control));
                }
            });
        }

        [Fact]
        public void CancelAndEscapeRestoreTheValuesBeforeTheScreenOpenedAndResetGivesTheDefaultsUntilSave() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            // Free tier, so only unlocked controls such as the level and the language are changed
            // here.
            LicenseService.SetTestTier(LicenseTier.Free);
            DispatcherScript disp = FirstStart();
            GameSettings s = disp.MyUserConf.MyGameSettings;
            Do("click SettingsButton");
            // Level 4 is saved first, so the rollback has a value other than the default to return
            // to.
            Do("type GameLevelDropdown 4");
            Do("click SaveButton");
            // Both ways of leaving without saving must undo the live edits: level 6 goes back to
            // 4, and the language goes from Italian back to English.
            foreach (string close in new[] { "click CancelButton", "key Escape" })
            {
                Do("click SettingsButton");
                Do("type GameLevelDropdown 6");
                Do("type LanguageDropdown Italiano");
                // Edits apply while the screen is open, so both the settings and the current
                // localization already show them.
                Assert.Equal((6, "it"), (s.CurrentGameLevel, HexLocalization.CurrentLanguageCode));
                Do(close);
                Assert.Equal((4, "en", false), (s.CurrentGameLevel, HexLocalization.CurrentLanguageCode, disp.SettingsControllerGO.activeSelf));
            }

            Do("click SettingsButton");
            // Reset fills the controls with the defaults (level 1), but Cancel discards them and
            // level 4 remains.
            Do("click ResetButton");
            Assert.Contains("dropdown 0 \"1\"", Line("GameLevelDropdown"));
            Do("click CancelButton");
            Assert.Equal(4, s.CurrentGameLevel);
            Do("click SettingsButton");
            Do("click ResetButton");
            Do("click SaveButton");
            // Reloading from storage shows that Save after Reset persisted level 1.
            disp.MyUserConf.LoadGameSettings();
            Assert.Equal(1, disp.MyUserConf.MyGameSettings.CurrentGameLevel);
        });

        [Fact]
        public void OnTheFreeTierAPaidControlShowsTheLockedPromptAndKeepsItsValue() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            LicenseService.SetTestTier(LicenseTier.Free);
            DispatcherScript disp = FirstStart();
            Do("click SettingsButton");
            Do("click NumberSetButton");
            // Picking a cyclic group is a paid choice, so the dialog shows the locked prompt; it
            // is then closed.
            Do("click KindDropdown#Cyclic group Zn");
            AssertLocked();
            Do("click Close");
            // Each paid control in turn must show the prompt instead of accepting the new value.
            foreach (string paid in new[] { "type NumberRepresentationDropdown Binary", "type RequireTargetNumberDropdown Value only",
                "type ShareFormatDropdown Compact link (Base64)", "click MaxSourceValue" })
            {
                Do(paid);
                AssertLocked();
            }
            GameSettings s = disp.MyUserConf.MyGameSettings;
            // None of the attempts changed anything, so the free defaults remain: Z, decimal,
            // value-and-position targeting and classic links.
            Assert.Equal(("Z", NumberRepresentationPreference.Decimal, TargetingMode.ValueAndPosition, GameShareFormat.Classic),
                (s.NumberSetCode, s.NumberRepresentation, s.TargetingMode, s.ShareFormat));
            Assert.EndsWith("button (disabled)", Line("SaveButton"));
        });

        [Fact]
        public void OnlyASavedChangeThatShapesGeneratedGamesStartsANewOneAndNeverInTheCreator()
        {
            var before = GameSettingsPlayerPrefs.FromGameSettings(new GameSettings());
            // Language, music volume, share format and highlighting all differ from the defaults,
            // but none of them shapes generated games, so no new game is started.
            var settings = new GameSettings { LanguageCode = "de", BackgroundMusicVolumePercent = 10, ShareFormat = GameShareFormat.Base64Url, HighlightDisabledCells = true };
            Assert.False(SettingsControllerScript.ShouldStartNewGameOnSave(before, GameSettingsPlayerPrefs.FromGameSettings(settings), GameModeType.Hexplayer));
            // MaxTargetValue does shape generated games, so player mode starts a new one after
            // this change while creator mode does not.
            settings.MaxTargetValue = 50;
            var after = GameSettingsPlayerPrefs.FromGameSettings(settings);
            Assert.True(SettingsControllerScript.ShouldStartNewGameOnSave(before, after, GameModeType.Hexplayer));
            Assert.False(SettingsControllerScript.ShouldStartNewGameOnSave(before, after, GameModeType.Hexcreator));
        }
    }
}
