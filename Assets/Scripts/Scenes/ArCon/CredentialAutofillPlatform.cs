/*
 * Holds the platform rules for native credential fields. It decides which runtime platforms use
 * them and gives each field kind its hint, input-type and HTML autocomplete strings. It also packs
 * colors, converts screen rects and parses text sent back from the native side.
 * CredentialAutofillRect stores whole pixels measured from the top of the screen;
 * TryFromRectTransform builds it from a RectTransform's world corners. The presenter compares
 * rects with Equals to decide when a frame update must be sent.
 */
using System;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public readonly struct CredentialAutofillRect : IEquatable<CredentialAutofillRect>
    {
        public readonly int X;
        public readonly int YFromTop;
        public readonly int Width;
        public readonly int Height;

        public CredentialAutofillRect(int x, int yFromTop, int width, int height)
        {
            X = x;
            YFromTop = yFromTop;
            Width = width;
            Height = height;
        }

        public bool Equals(CredentialAutofillRect other) =>
            X == other.X && YFromTop == other.YFromTop
            && Width == other.Width && Height == other.Height;

        public override bool Equals(object obj) =>
            obj is CredentialAutofillRect other && Equals(other);

        /// <summary>
        /// Combines all four fields with multiply and xor, so rects that are Equal always hash
        /// alike.
        /// </summary>
        public override int GetHashCode() => ((X * 397 ^ YFromTop) * 397 ^ Width) * 397
            ^ Height;
    }

    public static class CredentialAutofillPlatform
    {
        public static bool UsesNativeFields(RuntimePlatform platform, bool isEditor)
        {
            if (isEditor) return false;
            return platform == RuntimePlatform.Android
                || platform == RuntimePlatform.IPhonePlayer
                || platform == RuntimePlatform.WebGLPlayer;
        }

        public static bool IsPassword(CredentialAutofillKind kind) =>
            kind == CredentialAutofillKind.CurrentPassword
            || kind == CredentialAutofillKind.NewPassword;

        public static string NativeHint(CredentialAutofillKind kind)
        {
            switch (kind)
            {
                case CredentialAutofillKind.Username: return "username";
                case CredentialAutofillKind.NewUsername: return "newUsername";
                case CredentialAutofillKind.Email: return "emailAddress";
                case CredentialAutofillKind.CurrentPassword: return "password";
                case CredentialAutofillKind.NewPassword: return "newPassword";
                case CredentialAutofillKind.OneTimeCode: return "oneTimeCode";
                // None and unknown kinds get an empty hint, while HtmlAutocomplete returns "off"
                // for them.
                default: return "";
            }
        }

        public static string HtmlAutocomplete(CredentialAutofillKind kind)
        {
            switch (kind)
            {
                case CredentialAutofillKind.Username:
                // Both username kinds share the HTML value username.
                case CredentialAutofillKind.NewUsername: return "username";
                case CredentialAutofillKind.Email: return "email";
                case CredentialAutofillKind.CurrentPassword: return "current-password";
                case CredentialAutofillKind.NewPassword: return "new-password";
                case CredentialAutofillKind.OneTimeCode: return "one-time-code";
                default: return "off";
            }
        }

        public static string InputType(CredentialAutofillKind kind, bool passwordRevealed)
        {
            if (IsPassword(kind))
                return passwordRevealed ? "textVisiblePassword" : "textPassword";
            if (kind == CredentialAutofillKind.Email)
                return "textEmailAddress";
            return "text";
        }

        /// <summary>
        /// Packs the channels from the high byte down as alpha, red, green, blue. Example: opaque
        /// red (255,0,0,255) becomes 0xFFFF0000, which is -65536 as a signed int.
        /// </summary>
        public static int ColorToArgb(Color color)
        {
            var c = (Color32)color;
            return (c.a << 24) | (c.r << 16) | (c.g << 8) | c.b;
        }

        public static CredentialAutofillRect FromScreenBottomLeft(
            float x, float y, float width, float height, int screenHeight)
        {
            // Negative sizes clamp to 0, while the position is only rounded, so a rect partly off
            // screen can have negative coordinates.
            int w = Mathf.Max(0, Mathf.RoundToInt(width));
            int h = Mathf.Max(0, Mathf.RoundToInt(height));
            int left = Mathf.RoundToInt(x);
            int bottom = Mathf.RoundToInt(y);
            // Flips Unity's bottom-up y to a top-down origin via the rect's top edge. Example: y
            // 100 and height 50 on a 1000-pixel screen give YFromTop 850.
            int top = screenHeight - (bottom + h);
            return new CredentialAutofillRect(left, top, w, h);
        }

        public static bool TryFromRectTransform(RectTransform rect, int screenHeight,
            out CredentialAutofillRect result)
        {
            result = default;
            if (rect == null || screenHeight <= 0
                || !rect.gameObject.activeInHierarchy)
                return false;
            // Corners 0 and 2 are bottom-left and top-right, and their world coordinates are used
            // directly as screen pixels, as on a screen-space overlay canvas.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float width = corners[2].x - corners[0].x;
            float height = corners[2].y - corners[0].y;
            // Missing or inactive rects, and anything under one pixel wide or high, return false,
            // so the caller hides the native field.
            if (width < 1f || height < 1f)
                return false;
            result = FromScreenBottomLeft(
                corners[0].x, corners[0].y, width, height, screenHeight);
            return result.Width > 0 && result.Height > 0;
        }

        public static bool TryParseNativePayload(string payload, out int id, out string text)
        {
            id = 0;
            text = "";
            if (string.IsNullOrEmpty(payload))
                return false;
            int separator = payload.IndexOf('\u001e');
            if (separator <= 0 || !int.TryParse(payload.Substring(0, separator), out id))
                return false;
            text = payload.Substring(separator + 1);
            return true;
        }
    }
}
