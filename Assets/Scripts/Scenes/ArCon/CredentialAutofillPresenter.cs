/*
 * Lays native credential fields over tracked TMP input fields and keeps the two in step. Track
 * gives each field an id. Each LateUpdate turns the field's RectTransform into a screen rect and
 * either creates the native field through Upsert or sends changed frame, text and placeholder. If
 * a field is destroyed, inactive or too small, its native view is removed. While a native view
 * exists, ApplyCover makes the TMP text transparent. Returned text arrives in
 * OnCredentialAutofillText. Any exception, or 90 failed creations in a row, calls DisableNative,
 * which restores every field.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    [Preserve]
    public sealed class CredentialAutofillPresenter : MonoBehaviour
    {
        /// <summary>
        /// Per-field state: Created marks that a native view exists for Id. Rect, LastText and
        /// LastPlaceholder are the last values exchanged, so only changes are sent.
        /// </summary>
        private sealed class Entry
        {
            public int Id;
            public TMP_InputField Field;
            public CredentialAutofillKind Kind;
            public bool Revealed;
            public bool Created;
            public CredentialAutofillRect Rect;
            public int ShowFailures;
            public string LastText = "";
            public string LastPlaceholder = "";
        }

        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Once false after a failure, supported stays false until OnEnable runs again. configured
        /// records that Configure did not throw and gates the HideAll calls.
        /// </summary>
        private bool supported;
        private bool suspended;
        private bool configured;
        private int nextId = 1;

        /// <summary>
        /// True only while native handling is live and the field is tracked.
        /// </summary>
        public bool OwnsPasswordVisibility(TMP_InputField field) =>
            supported && !suspended && Find(field) != null;

        private void OnEnable()
        {
            supported = CredentialAutofillNative.IsSupported;
            configured = false;
            if (!supported) return;
            try
            {
                CredentialAutofillNative.Configure(gameObject.name);
                configured = true;
                System.GC.KeepAlive(new System.Action<string>(OnCredentialAutofillText));
            }
            catch (Exception e)
            {
                supported = false;
                Debug.LogWarning("Credential autofill unavailable: " + e.Message);
            }
        }

        private void OnDisable()
        {
            // Every entry is marked not created and uncovered, so LateUpdate recreates the native
            // views after the component is enabled again.
            if (!configured) return;
            try { CredentialAutofillNative.HideAll(); }
            catch (Exception e)
            { Debug.LogWarning("Credential autofill hide failed: " + e.Message); }
            for (int i = 0; i < entries.Count; i++)
            {
                entries[i].Created = false;
                ApplyCover(entries[i], false);
            }
        }

        public void Track(TMP_InputField field, CredentialAutofillKind kind)
        {
            // Null fields, kind None and fields already tracked are ignored. Ids start at 1 and
            // are never reused.
            if (field == null || kind == CredentialAutofillKind.None) return;
            if (Find(field) != null) return;
            entries.Add(new Entry
            {
                Id = nextId++,
                Field = field,
                Kind = kind,
                LastText = field.text ?? ""
            });
        }

        public void SetPasswordRevealed(TMP_InputField field, bool revealed)
        {
            Entry e = Find(field);
            if (e == null || !CredentialAutofillPlatform.IsPassword(e.Kind)) return;
            e.Revealed = revealed;
            // The flag is stored even with no native view yet, so a later Upsert creates the field
            // with the right visibility.
            if (!e.Created || !supported) return;
            try { CredentialAutofillNative.SetPasswordVisible(e.Id, revealed); }
            catch (Exception ex)
            {
                Debug.LogWarning("Credential autofill visibility failed: " + ex.Message);
                DisableNative();
            }
        }

        public void SetSuspended(bool value)
        {
            if (suspended == value) return;
            suspended = value;
            // Resuming only clears the flag; the next LateUpdate recreates the views, because
            // suspending reset Created.
            if (!value || !configured) return;
            try { CredentialAutofillNative.HideAll(); }
            catch (Exception e)
            { Debug.LogWarning("Credential autofill suspend failed: " + e.Message); }
            for (int i = 0; i < entries.Count; i++)
            {
                entries[i].Created = false;
                ApplyCover(entries[i], false);
            }
        }

        [Preserve]
        public void OnCredentialAutofillText(string payload)
        {
            int id;
            string text;
            if (!CredentialAutofillPlatform.TryParseNativePayload(payload, out id, out text))
                return;
            Entry e = Find(id);
            // Unknown ids and destroyed fields are ignored. LastText is updated before the TMP
            // field, so SyncEntry sees no change and does not send the text back.
            // SetTextWithoutNotify keeps the field's change events from firing.
            if (e?.Field == null) return;
            e.LastText = text ?? "";
            e.Field.SetTextWithoutNotify(e.LastText);
            e.Field.ForceLabelUpdate();
        }

        private void LateUpdate()
        {
            if (!supported || suspended || !configured) return;
            int screenHeight = Screen.height;
            // A zero screen height would invalidate every rect, so the whole frame is skipped.
            if (screenHeight <= 0) return;
            int background = CredentialAutofillPlatform.ColorToArgb(ArConUiTheme.FieldBackground);
            int textColor = CredentialAutofillPlatform.ColorToArgb(ArConUiTheme.FieldText);
            int hintColor = CredentialAutofillPlatform.ColorToArgb(ArConUiTheme.BodyTextDim);
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                CredentialAutofillRect rect;
                // The entry is kept even when its view is removed, so it can be shown again once
                // the field is valid.
                if (entry.Field == null || !CredentialAutofillPlatform.TryFromRectTransform(
                        entry.Field.GetComponent<RectTransform>(), screenHeight, out rect))
                {
                    try { HideEntry(entry); }
                    catch (Exception e)
                    {
                        Debug.LogWarning(
                            "Credential autofill stopped: " + e.Message);
                        DisableNative();
                        return;
                    }
                    continue;
                }
                try
                {
                    // A false result means DisableNative has already run, so the loop stops.
                    if (!SyncEntry(entry, rect, background, textColor, hintColor))
                        return;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Credential autofill stopped: " + e.Message);
                    DisableNative();
                    return;
                }
            }
        }

        private bool SyncEntry(Entry entry, CredentialAutofillRect rect,
            int background, int textColor, int hintColor)
        {
            string text = entry.Field.text ?? "";
            string placeholder = PlaceholderOf(entry.Field);
            if (!entry.Created)
            {
                int ok = CredentialAutofillNative.Upsert(entry.Id, entry.Kind, entry.Revealed,
                    text, placeholder, rect, background, textColor, hintColor,
                    FontPx(entry.Field));
                // A 0 from Upsert counts as a failure, and the entry is retried each frame. The
                // 90th failure in a row disables native fields for the whole presenter.
                if (ok == 0)
                {
                    entry.ShowFailures++;
                    if (entry.ShowFailures < 90) return true;
                    DisableNative();
                    return false;
                }
                entry.ShowFailures = 0;
                entry.Created = true;
                entry.Rect = rect;
                entry.LastText = text;
                entry.LastPlaceholder = placeholder;
                // The TMP text is hidden only once the native view exists, so the field never
                // appears blank.
                ApplyCover(entry, true);
                return true;
            }
            // After creation, each of rect, text and placeholder is sent only when it differs from
            // the last value sent.
            if (!entry.Rect.Equals(rect))
            {
                CredentialAutofillNative.SetFrame(entry.Id, rect);
                entry.Rect = rect;
            }
            if (text != entry.LastText)
            {
                entry.LastText = text;
                CredentialAutofillNative.SetText(entry.Id, text);
            }
            if (placeholder != entry.LastPlaceholder)
            {
                entry.LastPlaceholder = placeholder;
                CredentialAutofillNative.SetPlaceholder(entry.Id, placeholder);
            }
            return true;
        }

        private void HideEntry(Entry entry)
        {
            if (!entry.Created) return;
            CredentialAutofillNative.Remove(entry.Id);
            entry.Created = false;
            ApplyCover(entry, false);
        }

        /// <summary>
        /// Stops all native handling: hides the views and makes every tracked field editable and
        /// visible again.
        /// </summary>
        private void DisableNative()
        {
            supported = false;
            if (configured)
            {
                // Errors are ignored here, because native fields are being abandoned anyway.
                try { CredentialAutofillNative.HideAll(); }
                catch (Exception) { }
            }
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                entry.Created = false;
                if (entry.Field != null)
                    entry.Field.readOnly = false;
                ApplyCover(entry, false);
            }
        }

        private static void ApplyCover(Entry entry, bool cover)
        {
            TMP_InputField field = entry.Field;
            if (field == null) return;
            if (field.textComponent != null)
            {
                Color color = ArConUiTheme.FieldText;
                // Covering sets only alpha to 0; uncovering applies the theme colors, not the
                // field's earlier colors.
                if (cover) color.a = 0f;
                field.textComponent.color = color;
            }
            var placeholder = field.placeholder as TextMeshProUGUI;
            if (placeholder != null)
            {
                Color color = ArConUiTheme.BodyTextDim;
                if (cover) color.a = 0f;
                placeholder.color = color;
            }
        }

        /// <summary>
        /// Scales the TMP font size to pixels by the canvas scale factor. Example: size 30 at
        /// factor 2 gives 60. A size under 1 counts as 24, and the result is at least 12.
        /// </summary>
        private static int FontPx(TMP_InputField field)
        {
            float scale = 1f;
            Canvas canvas = field.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.scaleFactor > 0f)
                scale = canvas.scaleFactor;
            float size = field.textComponent != null ? field.textComponent.fontSize : 0f;
            if (size < 1f) size = 24f;
            return Mathf.Max(12, Mathf.RoundToInt(size * scale));
        }

        private static string PlaceholderOf(TMP_InputField field)
        {
            // Placeholders that are not TMP text count as empty.
            if (!(field.placeholder is TMP_Text text)) return "";
            return text.text ?? "";
        }

        private Entry Find(TMP_InputField field)
        {
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Field == field) return entries[i];
            return null;
        }

        private Entry Find(int id)
        {
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Id == id) return entries[i];
            return null;
        }
    }
}
