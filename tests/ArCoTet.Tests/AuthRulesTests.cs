/*
 * Checks auth helpers: turning server error bodies into one user message, choosing when native
 * credential fields replace Unity inputs, and mapping their input types. It also checks colour
 * packing, screen frames, and the payload format that native code sends back. The frame test
 * builds a RectTransform in the sandbox and reads Screen.height there.
 */
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;

namespace ArCoTet.Tests
{
    public class AuthRulesTests
    {
        [Theory]
        [InlineData("{\"detail\":[{\"type\":\"string_too_short\",\"loc\":[\"body\",\"password\"],\"msg\":\"x\"}]}", ApiErrorDetailParser.PasswordTooShortMessage)]
        [InlineData("{\"detail\":[{\"type\":\"string_too_short\",\"loc\":[\"body\",\"username\"],\"msg\":\"x\"}]}", ApiErrorDetailParser.UsernameTooShortMessage)]
        [InlineData("{\"detail\":[{\"type\":\"value_error\",\"loc\":[\"body\",\"email\"],\"msg\":\"Not an \\\"email\\\"\"}]}", "Not an \"email\"")]
        [InlineData("{\"detail\":\"Invalid credentials\\nTry again\"}", "Invalid credentials\nTry again")]
        [InlineData("{\"error\":\"nope\"}", null)]
        [InlineData("  ", null)]
        public void ServerErrorDetailsBecomeOneMessage(string body, string expected)
        {
            Assert.Equal(expected, ApiErrorDetailParser.Parse(body));
        }

        [Fact]
        public void NativeCredentialFieldsAreUsedOnlyOnDevicesAndTheWebOutsideTheEditor()
        {
            // Android and the web build use native fields only outside the editor; for the
            // platform the tests run on, the answer is false.
            Assert.True(CredentialAutofillPlatform.UsesNativeFields(RuntimePlatform.Android, false));
            Assert.True(CredentialAutofillPlatform.UsesNativeFields(RuntimePlatform.WebGLPlayer, false));
            Assert.False(CredentialAutofillPlatform.UsesNativeFields(RuntimePlatform.WebGLPlayer, true));
            Assert.False(CredentialAutofillPlatform.UsesNativeFields(Application.platform, Application.isEditor));
        }

        [Fact]
        public void PasswordFieldsRevealOnlyOnRequestAndColoursPackAsArgb()
        {
            Assert.Equal("textPassword", CredentialAutofillPlatform.InputType(CredentialAutofillKind.NewPassword, false));
            Assert.Equal("textVisiblePassword", CredentialAutofillPlatform.InputType(CredentialAutofillKind.CurrentPassword, true));
            Assert.Equal("textEmailAddress", CredentialAutofillPlatform.InputType(CredentialAutofillKind.Email, true));
            // Alpha goes to the top byte: 128/255 becomes 0x80 and red 1 becomes 0xFF, so the
            // result is 0x80FF0000, which is negative as an int.
            Assert.Equal(unchecked((int)0x80FF0000), CredentialAutofillPlatform.ColorToArgb(new Color(1f, 0f, 0f, 128f / 255f)));
        }

        [Fact]
        public void NativeFieldFramesAreMeasuredFromTheTopOfTheScreen() => Sandbox.Run(static () =>
        {
            var field = new GameObject("Field", typeof(RectTransform)).GetComponent<RectTransform>();
            // Anchors and pivot at the bottom-left place the field's lower edge 200 above the
            // bottom and its top edge at 250.
            field.anchorMin = field.anchorMax = Vector2.zero;
            field.pivot = Vector2.zero;
            field.anchoredPosition = new Vector2(100, 200);
            field.sizeDelta = new Vector2(300, 50);

            Assert.True(CredentialAutofillPlatform.TryFromRectTransform(field, Screen.height, out CredentialAutofillRect frame));
            // The frame's y is measured from the top: with a 1920-high screen and the top edge at
            // 200 + 50, y is 1920 - 250 = 1670.
            Assert.Equal(new CredentialAutofillRect(100, 1920 - 250, 300, 50), frame);

            // An inactive field yields no frame.
            field.gameObject.SetActive(false);
            Assert.False(CredentialAutofillPlatform.TryFromRectTransform(field, Screen.height, out _));
        });

        [Fact]
        public void NativePayloadsCarryAnIdBeforeTheRecordSeparator()
        {
            // The id is the text before the first separator and must be an integer. Later
            // separators stay in the text, and an empty or non-numeric id fails.
            Assert.True(CredentialAutofillPlatform.TryParseNativePayload("12\u001ehello\u001eworld", out int id, out string text));
            Assert.Equal((12, "hello\u001eworld"), (id, text));
            Assert.False(CredentialAutofillPlatform.TryParseNativePayload("\u001etext", out _, out _));
            Assert.False(CredentialAutofillPlatform.TryParseNativePayload("x\u001etext", out _, out _));
        }
    }
}
