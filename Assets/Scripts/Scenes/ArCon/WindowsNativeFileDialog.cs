/*
 * Shows the Win32 open and save file dialogs through P/Invoke into comdlg32 and returns the chosen
 * path. Each call allocates an unmanaged 260-character UTF-16 buffer, seeded with a default name
 * on save. It passes the buffer in an OPENFILENAME-shaped struct, reads the path back and frees
 * the buffer in a finally block. Filters and titles come from HexLocalization keys.
 */
namespace Assets.Scripts.Scenes.ArCon
{
    using Assets.Scripts.Conf;
    using UnityEngine;
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Windows file dialog: native Win32 open and save pickers.
    /// </summary>
    internal static class WindowsNativeFileDialog
    {
        /// <summary>
        /// Buffer size in characters, not bytes; the same value is passed as maxFile.
        /// </summary>
        private const int MaxPath = 260;
        private const int OFN_EXPLORER = 0x00080000;
        private const int OFN_FILEMUSTEXIST = 0x00001000;
        private const int OFN_PATHMUSTEXIST = 0x00000800;
        private const int OFN_OVERWRITEPROMPT = 0x00000002;
        private const int OFN_NOCHANGEDIR = 0x00000008;

        /// <summary>
        /// Field order and types must match the native OPENFILENAME layout exactly, because the API
        /// reads fields by offset and structSize is measured from this struct. CharSet.Auto
        /// marshals the strings as UTF-16 on Windows, matching the Unicode buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct OpenFileName
        {
            public int structSize;
            public IntPtr dlgOwner;
            public IntPtr instance;
            public string filter;
            public string customFilter;
            public int maxCustFilter;
            public int filterIndex;
            public IntPtr file;
            public int maxFile;
            public IntPtr fileTitle;
            public int maxFileTitle;
            public string initialDir;
            public string title;
            public int flags;
            public short fileOffset;
            public short fileExtension;
            public string defExt;
            public IntPtr custData;
            public IntPtr hook;
            public string templateName;
            public IntPtr reservedPtr;
            public int reservedInt;
            public int flagsEx;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetOpenFileName(ref OpenFileName ofn);

        [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetSaveFileName(ref OpenFileName ofn);

        private static string BuildFilter()
        {
            // Filter format is pairs of display text and pattern, each ended by a NUL, with an
            // extra NUL ending the list. A pattern separates several extensions with semicolons.
            return HexLocalization.Get("dialog.filter_arcohex") + "\0*.arcotet.json\0"
                + HexLocalization.Get("dialog.filter_json") + "\0*.json\0"
                + HexLocalization.Get("dialog.filter_all") + "\0*.*\0\0";
        }

        private static string BuildImageFilter()
        {
            return HexLocalization.Get("dialog.filter_images") + "\0*.png;*.jpg;*.jpeg;*.webp;*.gif\0"
                + HexLocalization.Get("dialog.filter_all") + "\0*.*\0\0";
        }

        public static bool TryOpenImageFile(out string path)
        {
            return TryOpenFile(out path, BuildImageFilter(), HexLocalization.Get("tournament.image.pick_title"));
        }

        public static bool TryOpenFile(out string path)
        {
            return TryOpenFile(out path, null, null);
        }

        private static bool TryOpenFile(out string path, string filter, string title)
        {
            path = null;
            IntPtr fileBuffer = AllocFileBuffer(null);
            try
            {
                var ofn = CreateOfn(fileBuffer, title ?? HexLocalization.Get("dialog.import_title"), null, false, filter);
                // A false result covers both cancel and failure; LogDialogFailure writes a warning
                // only when the last Win32 error is nonzero.
                if (!GetOpenFileName(ref ofn))
                {
                    LogDialogFailure("GetOpenFileName");
                    return false;
                }

                path = BufferToPath(fileBuffer);
                return !string.IsNullOrEmpty(path);
            }
            finally
            {
                Marshal.FreeCoTaskMem(fileBuffer);
            }
        }

        public static bool TrySaveFile(string defaultFileName, out string path)
        {
            path = null;
            // A blank name becomes a local-time yyyyMMdd_HHmmss stamp plus
            // GamePayloadFile.DefaultExtension.
            if (string.IsNullOrWhiteSpace(defaultFileName))
                defaultFileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + GamePayloadFile.DefaultExtension;

            IntPtr fileBuffer = AllocFileBuffer(defaultFileName);
            try
            {
                // defExt has no dot and is what the dialog appends when the user types no
                // extension. Only names ending in .txt get txt; all others get json.
                string defExt = defaultFileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? "txt" : "json";
                var ofn = CreateOfn(fileBuffer, HexLocalization.Get("dialog.export_title"), defExt, isSave: true);
                if (!GetSaveFileName(ref ofn))
                {
                    LogDialogFailure("GetSaveFileName");
                    return false;
                }

                path = BufferToPath(fileBuffer);
                return !string.IsNullOrEmpty(path);
            }
            finally
            {
                Marshal.FreeCoTaskMem(fileBuffer);
            }
        }

        private static OpenFileName CreateOfn(IntPtr fileBuffer, string title, string defExt, bool isSave, string filter = null)
        {
            // Explorer style, the folder must exist, and the process working directory is kept.
            // Saving adds an overwrite prompt, and opening requires an existing file.
            int flags = OFN_EXPLORER | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR;
            if (isSave)
                flags |= OFN_OVERWRITEPROMPT;
            else
                flags |= OFN_FILEMUSTEXIST;

            // The foreground window becomes the dialog's owner; a null filter falls back to the
            // default file filter.
            return new OpenFileName
            {
                structSize = Marshal.SizeOf(typeof(OpenFileName)),
                dlgOwner = GetForegroundWindow(),
                filter = filter ?? BuildFilter(),
                file = fileBuffer,
                maxFile = MaxPath,
                title = title,
                defExt = defExt,
                flags = flags
            };
        }

        private static IntPtr AllocFileBuffer(string initialFileName)
        {
            // 260 UTF-16 units take 520 bytes. Zeroing every unit makes the buffer an empty,
            // terminated string.
            const int bufferBytes = MaxPath * 2;
            IntPtr buffer = Marshal.AllocCoTaskMem(bufferBytes);
            for (int i = 0; i < MaxPath; i++)
                Marshal.WriteInt16(buffer, i * 2, 0);

            if (!string.IsNullOrEmpty(initialFileName))
            {
                byte[] nameBytes = Encoding.Unicode.GetBytes(initialFileName);
                // Copies at most 259 characters; a 300-character name keeps its first 259 (518
                // bytes), so the last unit stays the NUL terminator.
                int writeBytes = Math.Min(nameBytes.Length, (MaxPath - 1) * 2);
                Marshal.Copy(nameBytes, 0, buffer, writeBytes);
            }

            return buffer;
        }

        private static string BufferToPath(IntPtr buffer)
        {
            // Reads UTF-16 up to the first NUL, which ends the single selected path.
            return Marshal.PtrToStringUni(buffer);
        }

        private static void LogDialogFailure(string apiName)
        {
            int err = Marshal.GetLastWin32Error();
            if (err != 0)
                Debug.LogWarning(apiName + " failed, Win32 error " + err);
        }
    }
}
