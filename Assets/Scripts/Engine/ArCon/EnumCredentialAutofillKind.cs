/*
 * Seven credential autofill kinds, starting with None for no hint.
 */
namespace Assets.Scripts.Scenes.ArCon {
    public enum CredentialAutofillKind {
        None,
        Username,
        NewUsername,
        Email,
        CurrentPassword,
        NewPassword,
        OneTimeCode,
    }
}
