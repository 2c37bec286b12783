using System;
using System.Globalization;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// The local state: the guest's settings, saved games and score in PlayerPrefs. While an account-sync
    /// session is open (<see cref="UserSyncSession.Current"/>) it holds the synced view instead: saves are
    /// recorded as ops for upload and never touch the guest's keys.
    /// </summary>
    public class UserConf
    {
        private const string GameSettingsKey = "GAME_SETTINGS";
        private const string UserGamesKey = "USER_GAMES";
        // The score has its own key, so a server-held score can drop the local one.
        private const string TotalScoreKey = "TOTAL_SCORE";

        /// <summary>
        /// Created on first access and kept from then on.
        /// </summary>
        private static UserConf instance;

        public static UserConf Instance
        {
            get { return instance ?? (instance = new UserConf()); }
        }

        public GameSettings MyGameSettings;
        public StringStore MyUserGames = new StringStore();

        public void LoadGameSettings()
        {
            var settings = new GameSettings();
            ApplySettings(settings, ParseObject(PlayerPrefs.GetString(GameSettingsKey, "")));
            long score;
            // A missing, non-numeric or negative saved score reads as 0; invariant culture makes
            // the parse the same in every locale.
            settings.TotalScore = long.TryParse(PlayerPrefs.GetString(TotalScoreKey, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out score)
                ? Math.Max(0, score)
                : 0;
            MyGameSettings = settings;
            settings.SetMeActive();
            // Applied last, so an open sync session overrides the guest keys just read.
            UserSyncSession.Current?.ApplyViewTo(this);
        }

        public void SaveGameSettings()
        {
            if (MyGameSettings == null)
            {
                return;
            }

            MyGameSettings.SetMeActive();
            string json = GetGameSettingsJson();
            // With an open session, the JSON is recorded for upload and the guest key stays as it
            // was; PlayerPrefs is written only without one.
            if (!RecordForSync(session => session.RecordSettings(json)))
            {
                WriteGuestKey(GameSettingsKey, json);
            }
        }

        public void LoadUserGames()
        {
            var store = new StringStore();
            string error;
            // A corrupt or oversized tree is logged and the empty tree is used; the stored key is
            // rewritten only by the next save.
            if (!StringStoreJson.TryPopulateFromJson(PlayerPrefs.GetString(UserGamesKey, ""), store, out error))
            {
                Debug.LogWarning("USER_GAMES could not be loaded; starting with an empty tree. " + error);
            }

            // Runs on the guest tree before any session view replaces it.
            StringStoreOps.EnsureProtectedRoot(store);
            MyUserGames = store;
            UserSyncSession.Current?.ApplyViewTo(this);
        }

        /// <summary>Persists <see cref="MyUserGames"/> after an edit.</summary>
        public void SaveUserGames()
        {
            if (!RecordForSync(session => session.RecordUserGames(MyUserGames)))
            {
                WriteGuestKey(UserGamesKey, StringStoreJson.ToJson(MyUserGames));
            }
        }

        /// <summary>Raises the total score (a solve) and persists it.</summary>
        public void AddScore(long delta)
        {
            if (MyGameSettings == null || delta == 0)
            {
                return;
            }

            // Clamped at zero: a total of 5 with a delta of -8 stores 0.
            long total = Math.Max(0, MyGameSettings.TotalScore + delta);
            MyGameSettings.TotalScore = total;
            if (!RecordForSync(session => session.RecordScore(total)))
            {
                WriteGuestKey(TotalScoreKey, total.ToString(CultureInfo.InvariantCulture));
                if (AnonymousUserService.IsAnonymousActive() && AuthRuntime.CoroutineHost != null)
                {
                    // The server holds a registered guest's score: the next start and a login's merge take it from there.
                    AuthRuntime.CoroutineHost.StartCoroutine(AnonymousUserApi.PutScore(AnonymousUserService.InstallationId, total, null));
                }
            }
        }

        /// <summary>The guest's settings and games again, after a sign-out.</summary>
        public void ReloadLocalState()
        {
            LoadGameSettings();
            LoadUserGames();
        }

        /// <summary>The synced player settings as one flat JSON object, one property per setting.</summary>
        public string GetGameSettingsJson()
        {
            // Null settings serialize the defaults of a new GameSettings.
            JObject json = GameSettingsPlayerPrefs.FromGameSettings(MyGameSettings ?? new GameSettings()).ToJObject();
            return json.ToString(Formatting.None);
        }

        public long GetTotalScoreValue()
        {
            return MyGameSettings != null ? MyGameSettings.TotalScore : 0;
        }

        /// <summary>
        /// Only the stored key is removed; the in-memory TotalScore keeps its value.
        /// </summary>
        public void ClearLocalTotalScoreKey()
        {
            PlayerPrefs.DeleteKey(TotalScoreKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Takes the sync session's view. Only the settings the server sent are overwritten: resetting the
        /// others to defaults would upload those defaults on the next save.
        /// </summary>
        public void ApplySyncedView(StringStore tree, JObject settings, long score)
        {
            MyUserGames = tree;
            MyGameSettings = MyGameSettings ?? new GameSettings();
            ApplySettings(MyGameSettings, settings);
            // The server's score replaces the local one outright.
            MyGameSettings.TotalScore = score;
            MyGameSettings.SetMeActive();
        }

        private static void ApplySettings(GameSettings target, JObject values)
        {
            if (values == null)
            {
                return;
            }

            // Seeded from target's current values, so settings absent from values keep them.
            GameSettingsPlayerPrefs prefs = GameSettingsPlayerPrefs.FromGameSettings(target);
            prefs.Populate(values);
            prefs.ApplyTo(target);
        }

        private static JObject ParseObject(string json)
        {
            try
            {
                return string.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json);
            }
            catch (JsonException e)
            {
                Debug.LogWarning("GAME_SETTINGS could not be read; using defaults. " + e.Message);
                return null;
            }
        }

        private static bool RecordForSync(Action<UserSyncSession> record)
        {
            UserSyncSession session = UserSyncSession.Current;
            if (session == null)
            {
                return false;
            }

            record(session);
            // Each recorded change asks for an upload soon.
            UserSyncService.RequestSoon();
            return true;
        }

        private static void WriteGuestKey(string key, string value)
        {
            PlayerPrefs.SetString(key, value);
            // Saved at once so the change persists even if the app is killed before PlayerPrefs
            // would otherwise be flushed.
            PlayerPrefs.Save();
        }
    }
}
