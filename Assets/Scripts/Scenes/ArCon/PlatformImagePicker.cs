using System;
using System.IO;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Lets the user choose one image file.
    ///
    /// The contract is deliberately small: a single path in, a single path (or a short error key) out.
    /// The classic open dialog filtered to images is used (<see cref="WindowsNativeFileDialog"/>).
    /// </summary>
    public static class PlatformImagePicker
    {
        /// <summary>Picking is always available.</summary>
        public static bool IsSupported => true;

        /// <summary>Callback delivers: raw bytes on success, or null with an error key
        /// ("too_large" / "read") on failure, or (null, null) when the user cancelled.</summary>
        public static void Pick(Action<byte[], string> onPicked)
        {
            // With no callback there is no one to deliver to, so the dialog is not opened.
            if (onPicked == null)
                return;

            if (!WindowsNativeFileDialog.TryOpenImageFile(out var path))
            {
                // A cancelled dialog is reported as (null, null), which callers tell apart from an
                // error key.
                onPicked(null, null);
                return;
            }

            DeliverFile(path, onPicked);
        }

        static void DeliverFile(string path, Action<byte[], string> onPicked)
        {
            // An empty path is treated like a cancel rather than as a read error.
            if (string.IsNullOrEmpty(path))
            {
                onPicked(null, null);
                return;
            }

            byte[] bytes = null;
            string error = null;
            try
            {
                // The size is checked before any read, so an oversized file is never loaded.
                // 524,288 bytes passes; 524,289 bytes gives "too_large".
                if (new FileInfo(path).Length > MaxImageBytes)
                    error = ErrorTooLarge;
                else
                    bytes = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                // Any failure to stat or read the file becomes the "read" key. The exception text
                // goes only to the log.
                Debug.LogWarning("Image pick failed: " + e.Message);
                error = ErrorRead;
            }

            // The callback runs once, outside the try: what it throws is its own.
            onPicked(bytes, error);
        }

        /// <summary>Largest accepted file - checked so a too-large file is reported before it is read.</summary>
        public const int MaxImageBytes = 512 * 1024;

        public const string ErrorTooLarge = "too_large";
        public const string ErrorRead = "read";

        /// <summary>Decodes the browser bridge reply: a base64 string on success, or "ERR:&lt;key&gt;".</summary>
        public static (byte[] bytes, string error) DecodeWebReply(string reply)
        {
            // An empty reply means the user cancelled, the same as (null, null) on the native
            // path.
            if (string.IsNullOrEmpty(reply))
                return (null, null);

            if (reply.StartsWith("ERR:", StringComparison.Ordinal))
            {
                // Only "too_large" is passed through. Any other key collapses to "read", so
                // "ERR:whatever" gives "read" and callers only ever see the two documented keys.
                var key = reply.Substring(4);
                return (null, key == ErrorTooLarge ? ErrorTooLarge : ErrorRead);
            }

            try
            {
                return (Convert.FromBase64String(reply), null);
            }
            catch (FormatException)
            {
                // Malformed base64 is reported as a read error instead of throwing into the bridge
                // call.
                return (null, ErrorRead);
            }
        }
    }

    /// <summary>
    /// Receives the browser's file-picker result. Kept separate from the screen so the bridge and
    /// its default GameObject exist before the screen does.
    /// </summary>
    public sealed class WebImagePickerReceiver : MonoBehaviour
    {
        /// <summary>Name of the GameObject the browser bridge sends its reply to.</summary>
        public const string ObjectName = "WebImagePickerReceiver";

        /// <summary>
        /// There is one receiver for the whole app. DontDestroyOnLoad keeps it across scene loads,
        /// so the bridge can still find it by ObjectName.
        /// </summary>
        static WebImagePickerReceiver instance;
        Action<byte[], string> pending;

        public static void Begin(Action<byte[], string> onPicked)
        {
            if (instance == null)
            {
                var holder = new GameObject(ObjectName);
                DontDestroyOnLoad(holder);
                instance = holder.AddComponent<WebImagePickerReceiver>();
            }
            // A new Begin replaces any pending callback. The earlier callback is then never
            // called.
            instance.pending = onPicked;
        }

        // -------- called by the browser bridge through SendMessage() -------

        public void OnImagePicked(string reply)
        {
            // The callback is cleared before it runs, so a repeated or late reply is ignored and
            // each callback runs at most once.
            var callback = pending;
            pending = null;
            if (callback == null)
                return;

            var (bytes, error) = PlatformImagePicker.DecodeWebReply(reply);
            callback(bytes, error);
        }
    }
}
