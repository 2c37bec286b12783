using Assets.Scripts.Auth;
using UnityEngine;

namespace Assets.Scripts.App
{
    /// <summary>Remembers that the user accepted the WIP-version data agreement.</summary>
    public static class DeviceAgreementService
    {
        private const string AcceptedVersionKey = "DEVICE_AGREEMENT_VERSION";

        // A logged-in user needs no device agreement; otherwise the accepted version
        // must be the current one.
        public static bool NeedsAcceptance()
        {
            if (AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn)
                return false;
            // A missing version and any other stored version both count as not accepted, so
            // raising the current version asks again.
            return PlayerPrefs.GetString(AcceptedVersionKey, "") != AppConstants.CurrentDeviceAgreementVersion;
        }

        public static void AcceptLocally(string version)
        {
            // A null version is stored as an empty string rather than failing.
            PlayerPrefs.SetString(AcceptedVersionKey, version ?? "");
            PlayerPrefs.Save(); // crash-proof the record
        }

        /// <summary>
        /// No Save follows, so the deletion is written at the next Save or on quit.
        /// </summary>
        public static void ResetForTests()
        {
            PlayerPrefs.DeleteKey(AcceptedVersionKey);
        }
    }
}
