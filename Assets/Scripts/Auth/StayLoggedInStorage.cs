/*
 * Keeps the login and password in PlayerPrefs so a later launch can sign in without asking; Save
 * and Clear write to disk at once through PlayerPrefs.Save.
 */
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>The login and password of "stay logged in", for the silent login at the next launch.</summary>
    public static class StayLoggedInStorage
    {
        private const string LoginKey = "STAY_LOGGED_IN_LOGIN";
        private const string PasswordKey = "STAY_LOGGED_IN_PASSWORD";

        public static bool TryLoad(out string login, out string password)
        {
            login = PlayerPrefs.GetString(LoginKey, "");
            password = PlayerPrefs.GetString(PasswordKey, "");
            // Both out values are always assigned, empty when missing; the result is true only
            // when both are non-empty.
            return !string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password);
        }

        public static void Save(string login, string password)
        {
            // Null is stored as an empty string, so a later TryLoad returns false.
            PlayerPrefs.SetString(LoginKey, login ?? "");
            PlayerPrefs.SetString(PasswordKey, password ?? "");
            PlayerPrefs.Save();
        }

        public static void Clear()
        {
            PlayerPrefs.DeleteKey(LoginKey);
            PlayerPrefs.DeleteKey(PasswordKey);
            PlayerPrefs.Save();
        }
    }
}
