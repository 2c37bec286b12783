using System;
using Assets.Scripts.Auth;
using UnityEngine;

namespace Assets.Scripts.App
{
    /// <summary>
    /// The anonymous play-and-score path — identity and the registration (nick) state,
    /// all stored in <c>PlayerPrefs</c> — a small key/value store that survives restarts
    /// and app updates.</summary>
    public static class AnonymousUserService
    {
        /// <summary>Anonymous logins stop at this length.</summary>
        public const int ShortNameMaxLength = 20;

        /// <summary>The extra characters an anonymous login may contain, besides letters
        /// and digits: underscore, dash, the at-sign and the dot.</summary>
        private static readonly char[] AllowedExtras = { '_', '-', '@', '.' };
        /// <summary>
        /// These strings are the stored key names; renaming one orphans the value already saved on
        /// existing installs and reads the default instead.
        /// </summary>
        private const string InstallationIdKey = "ANONYMOUS_INSTALLATION_ID";
        private const string ShortNameKey = "ANONYMOUS_SHORT_NAME";
        private const string LongNameKey = "ANONYMOUS_LONG_NAME";
        private const string RegisteredKey = "ANONYMOUS_REGISTERED";

        /// <summary>This device's anonymous identity, minted once and kept forever.</summary>
        public static string EnsureInstallationId()
        {
            // An empty stored value counts as missing, so a fresh id is minted.
            var id = PlayerPrefs.GetString(InstallationIdKey, "");
            if (!string.IsNullOrEmpty(id))
                return id;
            // The "N" format gives 32 hex digits with no dashes.
            id = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString(InstallationIdKey, id);
            PlayerPrefs.Save(); // identity must survive a native crash
            return id;
        }

        /// <summary>
        /// This property never mints an id. It returns an empty string until EnsureInstallationId
        /// has run.
        /// </summary>
        public static string InstallationId => PlayerPrefs.GetString(InstallationIdKey, "");

        public static string ShortName => PlayerPrefs.GetString(ShortNameKey, "");
        public static string LongName => PlayerPrefs.GetString(LongNameKey, "");

        /// <summary>Has the device gone through the registration (nick) step? Survives
        /// app updates like any PlayerPrefs value.</summary>
        public static bool IsRegistered => PlayerPrefs.GetInt(RegisteredKey, 0) == 1;

        /// <summary>True when nobody is logged in and the device is not yet registered.</summary>
        public static bool NeedsRegistration()
        {
            // A logged-in account always wins over the anonymous state. A missing AuthSession
            // instance counts as not logged in.
            if (AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn)
                return false;
            return !IsRegistered;
        }

        /// <summary>
        /// True when nobody is logged in and the device has registered, so the anonymous identity
        /// is the one in use.
        /// </summary>
        public static bool IsAnonymousActive()
        {
            if (AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn)
                return false;
            return IsRegistered;
        }

        /// <summary>The local part of the registration — stores the nick and marks the
        /// device as registered.</summary>
        public static void ApplyRegistration(string shortName, string longName)
        {
            // Values are stored as given, except that null becomes empty. No validation happens
            // here.
            PlayerPrefs.SetString(ShortNameKey, shortName ?? "");
            PlayerPrefs.SetString(LongNameKey, longName ?? "");
            // Only the exact value 1 reads back as registered.
            PlayerPrefs.SetInt(RegisteredKey, 1);
            PlayerPrefs.Save(); // survive a native crash right after registration
        }

        /// <summary>After a merge with an account: drops the registration flag and the
        /// long name; the short name stays.</summary>
        public static void ClearRegistrationAfterMerge()
        {
            PlayerPrefs.SetInt(RegisteredKey, 0);
            PlayerPrefs.DeleteKey(LongNameKey);
            PlayerPrefs.Save(); // merge cleanup state survives a crash too
        }

        /// <summary>Re-prompt: drops the registration flag and both nick fields, so the
        /// nick panel starts empty.</summary>
        public static void ClearRegistrationForRePrompt()
        {
            PlayerPrefs.SetInt(RegisteredKey, 0);
            PlayerPrefs.DeleteKey(ShortNameKey);
            PlayerPrefs.DeleteKey(LongNameKey);
            PlayerPrefs.Save();
        }

        /// <summary>Validates one login (shortname): not empty, no surrounding whitespace,
        /// at most <see cref="ShortNameMaxLength"/> characters, letters and digits plus
        /// <c>_ - @ .</c> — no spaces.</summary>
        public static bool TryValidateShortName(string name, out string errorKey)
        {
            errorKey = null;
            // Leading or trailing whitespace fails here with the empty-name key, before the length
            // check. Inner spaces fail later as bad characters, so "a b" gives error_chars.
            if (string.IsNullOrEmpty(name) || name.Trim() != name || string.IsNullOrWhiteSpace(name)) {
                errorKey = "anonymous_name.error_empty";
                return false;
            }
            // Length counts UTF-16 code units, so a character outside the basic plane counts as
            // two.
            if (name.Length > ShortNameMaxLength) {
                errorKey = "anonymous_name.error_too_long";
                return false;
            }
            for (var i = 0; i < name.Length; i++) {
                // char.IsLetterOrDigit accepts letters and digits of any script, not only ASCII.
                var c = name[i];
                // User names may contain: letters, digits and _ - @ .
                if (char.IsLetterOrDigit(c))
                    continue;
                var extra = false;
                foreach (var e in AllowedExtras)
                    if (c == e) { extra = true; break; }
                if (!extra) {
                    errorKey = "anonymous_name.error_chars";
                    return false;
                }
            }
            return true;
        }

        /// <summary>Test helper — clears the whole anonymous state.</summary>
        public static void ResetForTests()
        {
            PlayerPrefs.DeleteKey(InstallationIdKey);
            PlayerPrefs.DeleteKey(ShortNameKey);
            PlayerPrefs.DeleteKey(LongNameKey);
            PlayerPrefs.DeleteKey(RegisteredKey);
        }
    }
}
