/*
 * Static entry points for native credential text fields, each addressed by an integer id.
 * IsSupported is true only outside the editor on Android, iOS and WebGL. Upsert returns 0 after
 * computing the platform strings, and the other per-id calls have empty bodies.
 */
namespace Assets.Scripts.Scenes.ArCon
{
    public static class CredentialAutofillNative
    {
        private const string AndroidClass = "com.ixretro.arcogram.CredentialAutofill";

        public static bool IsSupported => CredentialAutofillPlatform.UsesNativeFields(
            UnityEngine.Application.platform,
            UnityEngine.Application.isEditor);

        public static void Configure(string receiver)
        {
            if (string.IsNullOrEmpty(receiver))
                return;
        }

        /// <summary>
        /// CredentialAutofillPresenter reads 0 as a failed creation and, after 90 such results in a
        /// row for one entry, turns native fields off.
        /// </summary>
        public static int Upsert(int id, CredentialAutofillKind kind, bool passwordRevealed,
            string text, string placeholder, CredentialAutofillRect rect,
            int background, int textColor, int hintColor, int fontPx)
        {
            CredentialAutofillPlatform.NativeHint(kind);
            CredentialAutofillPlatform.InputType(kind, passwordRevealed);
            CredentialAutofillPlatform.HtmlAutocomplete(kind);
            return 0;
        }

        public static void SetFrame(int id, CredentialAutofillRect rect) { }
        public static void SetPasswordVisible(int id, bool visible) { }
        public static void SetText(int id, string text) { }
        public static void SetPlaceholder(int id, string placeholder) { }
        public static void Focus(int id) { }
        public static void Remove(int id) { }
        public static void HideAll() { }
    }
}
