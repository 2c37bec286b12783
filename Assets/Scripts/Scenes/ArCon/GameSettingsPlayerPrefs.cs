using System;
using System.Reflection;
using Assets.Scripts.Conf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The player's settings as one flat object, each field named as in <see cref="GameSettings"/>: what the
    /// settings screen edits and Reset restores (GameSettings.ApplyPersistedSettingsDefaults). It is what a guest
    /// keeps and, one key a field, what an account syncs (<see cref="ToJObject"/>, <see cref="Populate"/>).
    /// </summary>
    [Serializable]
    public sealed class GameSettingsPlayerPrefs
    {
        public float EndOfGameBlinkPeriodSeconds;
        public float FocusScaleFactor;
        public int MinSourceValue;
        public int MaxSourceValue;
        public NumberSignMode NumberSignMode;
        public string NumberSetCode;
        public NumberRepresentationPreference NumberRepresentation;
        public bool HighlightDisabledCells;
        public BaselessCellTreatment BaselessCellTreatment;
        public ContradictingCellTreatment ContradictingCellTreatment;
        public TargetNumberDisplay TargetNumberDisplay;
        public TargetingMode TargetingMode;
        public int MinTargetValue;
        public int MaxTargetValue;
        public int MaxCellDigitCount;
        public int CurrentGameLevel;
        public string LanguageCode;
        public string UiStyleCode;
        public GameShareFormat ShareFormat;
        public int BackgroundMusicVolumePercent;
        public int SoundEffectsVolumePercent;

        /// <summary>
        /// Copies each public field by name through reflection. Every field here needs a
        /// GameSettings field of the same name and a compatible type, or GetField returns null and
        /// the copy throws.
        /// </summary>
        public static GameSettingsPlayerPrefs FromGameSettings(GameSettings settings)
        {
            var prefs = new GameSettingsPlayerPrefs();
            foreach (FieldInfo field in typeof(GameSettingsPlayerPrefs).GetFields())
            {
                field.SetValue(prefs, typeof(GameSettings).GetField(field.Name).GetValue(settings));
            }
            return prefs;
        }

        /// <summary>
        /// The reverse of FromGameSettings, under the same name rule. Only the fields listed here
        /// are overwritten; all other GameSettings fields stay as they are.
        /// </summary>
        public void ApplyTo(GameSettings settings)
        {
            foreach (FieldInfo field in typeof(GameSettingsPlayerPrefs).GetFields())
            {
                typeof(GameSettings).GetField(field.Name).SetValue(settings, field.GetValue(this));
            }
        }

        /// <summary>
        /// Compares the JSON forms so that every field counts, strings and enums included, without
        /// naming each one. A null other is never a match.
        /// </summary>
        public bool Matches(GameSettingsPlayerPrefs other)
        {
            return other != null && JToken.DeepEquals(ToJObject(), other.ToJObject());
        }

        /// <summary>True when a game generated with <paramref name="after"/> would differ: level, numbers, limits or targeting.</summary>
        public bool AffectsGeneratedGame(GameSettingsPlayerPrefs after)
        {
            // Only fields that shape a new game are compared. Changing just blink, focus scale,
            // highlighting, cell treatments, target display, digit count, language, style, share
            // format or volumes returns false. A null after also returns false.
            return after != null && (CurrentGameLevel != after.CurrentGameLevel || NumberSetCode != after.NumberSetCode
                || NumberSignMode != after.NumberSignMode || NumberRepresentation != after.NumberRepresentation
                || MinSourceValue != after.MinSourceValue || MaxSourceValue != after.MaxSourceValue
                || MinTargetValue != after.MinTargetValue || MaxTargetValue != after.MaxTargetValue
                || TargetingMode != after.TargetingMode);
        }

        /// <summary>The settings as a flat JSON object keyed by field name (enums as numbers).</summary>
        public JObject ToJObject()
        {
            return JObject.FromObject(this);
        }

        /// <summary>Sets the fields whose keys <paramref name="json"/> holds; the others stay.</summary>
        public void Populate(JObject json)
        {
            // Keys that match no field are skipped under the default serializer settings.
            JsonSerializer.CreateDefault().Populate(json.CreateReader(), this);
        }
    }
}
