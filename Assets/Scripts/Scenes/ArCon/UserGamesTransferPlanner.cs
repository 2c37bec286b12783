/*
 * Maps a drag source kind and drop target kind to the transfer operation to perform, and checks
 * storage moves against path rules. Plan is the only table of allowed pairs, and IsValidDrop is
 * derived from it, so the two cannot disagree. IsValidStorageMove and ParentPath work on
 * slash-separated paths to reject moves that change nothing or would put a folder inside itself.
 */
namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Plans drag-and-drop transfers between storage, the field, the sharing clipboard and QR codes.</summary>
    public static class UserGamesTransferPlanner
    {
        /// <summary>
        /// Only the protected root is refused. The folder flag does not affect the result.
        /// </summary>
        public static bool IsDragSource(bool isFolder, bool isProtectedRoot = false)
        {
            return !isProtectedRoot;
        }

        public static bool IsValidDrop(UserGamesTransferSourceKind source, UserGamesTransferTargetKind target)
        {
            return Plan(source, target) != UserGamesTransferOp.None;
        }

        /// <summary>
        /// Rejects empty paths, a move onto itself, a move into its current parent, and a folder
        /// moved into its own subtree.
        /// </summary>
        public static bool IsValidStorageMove(string srcPath, string destFolderPath, bool sourceIsFolder)
        {
            if (string.IsNullOrEmpty(srcPath) || string.IsNullOrEmpty(destFolderPath))
            {
                return false;
            }

            if (srcPath == destFolderPath)
            {
                return false;
            }

            // An item already in the destination folder is refused. For example, "a/b" into "a"
            // changes nothing.
            if (ParentPath(srcPath) == destFolderPath)
            {
                return false;
            }

            // The trailing slash keeps sibling names apart. Moving "a/b" into "a/b/c" is refused,
            // but moving it into "a/bc" is allowed.
            if (sourceIsFolder && destFolderPath.StartsWith(srcPath + "/"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the text before the last slash. "a/b/c" gives "a/b", while "a" and "/a" both
        /// give "".
        /// </summary>
        public static string ParentPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            var lastSlash = path.LastIndexOf('/');
            if (lastSlash <= 0)
            {
                return "";
            }

            return path.Substring(0, lastSlash);
        }

        /// <summary>
        /// Each pair not listed falls to None. Storage files accept the most targets. Storage
        /// folders can only move into another folder.
        /// </summary>
        public static UserGamesTransferOp Plan(UserGamesTransferSourceKind source, UserGamesTransferTargetKind target)
        {
            switch (source)
            {
                case UserGamesTransferSourceKind.FieldContent:
                    if (target == UserGamesTransferTargetKind.Folder)
                    {
                        return UserGamesTransferOp.SaveFieldToFolder;
                    }

                    if (target == UserGamesTransferTargetKind.SharingClipboard)
                    {
                        return UserGamesTransferOp.ShareField;
                    }

                    if (target == UserGamesTransferTargetKind.QrCode)
                    {
                        return UserGamesTransferOp.GenerateQrFromField;
                    }

                    return UserGamesTransferOp.None;

                case UserGamesTransferSourceKind.SharingClipboard:
                    if (target == UserGamesTransferTargetKind.Folder)
                    {
                        return UserGamesTransferOp.PasteClipboardToFolder;
                    }

                    if (target == UserGamesTransferTargetKind.FieldContent)
                    {
                        return UserGamesTransferOp.PasteClipboardToField;
                    }

                    return UserGamesTransferOp.None;

                case UserGamesTransferSourceKind.StorageFile:
                    if (target == UserGamesTransferTargetKind.Folder)
                    {
                        // Files and folders share the MoveStoredItem operation, so callers tell
                        // them apart through IsValidStorageMove's folder flag.
                        return UserGamesTransferOp.MoveStoredItem;
                    }

                    if (target == UserGamesTransferTargetKind.SharingClipboard)
                    {
                        return UserGamesTransferOp.ShareStoredFile;
                    }

                    if (target == UserGamesTransferTargetKind.FieldContent)
                    {
                        return UserGamesTransferOp.LoadStoredFile;
                    }

                    if (target == UserGamesTransferTargetKind.StorageFile)
                    {
                        // Dropping a stored file onto another stored file combines them into a
                        // game list.
                        return UserGamesTransferOp.UniteIntoGameList;
                    }

                    if (target == UserGamesTransferTargetKind.QrCode)
                    {
                        return UserGamesTransferOp.GenerateQrFromStoredFile;
                    }

                    return UserGamesTransferOp.None;

                case UserGamesTransferSourceKind.StorageFolder:
                    if (target == UserGamesTransferTargetKind.Folder)
                    {
                        return UserGamesTransferOp.MoveStoredItem;
                    }

                    return UserGamesTransferOp.None;

                default:
                    return UserGamesTransferOp.None;
            }
        }
    }
}
