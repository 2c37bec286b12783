/*
 * Path-based operations on the StringStore node tree. Paths are '/'-separated names, and empty
 * segments are dropped, so "a//b/" means "a/b". Each lookup walks Children from store.Root,
 * matching names with ordinal equality. A top-level PROTECTED_ROOT folder is created or migrated
 * by EnsureProtectedRoot, and Delete, Rename and Move refuse that exact single-segment path,
 * though its contents can still change. CreateFolder and Move check depth through
 * StringStoreValidator. CreateFolder is the only operation here that throws; the rest report
 * problems as false or empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// One listing entry; FullPath comes from CombinePath applied to the listed path and the child
    /// name.
    /// </summary>
    public class NodeInfo
    {
        public string Name;
        public bool IsFolder;
        public string FullPath;

        public NodeInfo(string name, bool isFolder, string fullPath)
        {
            Name = name;
            IsFolder = isFolder;
            FullPath = fullPath;
        }
    }

    /// <summary>Path-based tree ops (ASCII <c>/</c> only).</summary>
    public static class StringStoreOps
    {
        /// <summary>Protected folder for TetCreator user data under the unified tree.</summary>
        public const string PROTECTED_ROOT = "TetCreator";

        /// <summary>Former name of the protected folder, renamed to <see cref="PROTECTED_ROOT"/> on migration.</summary>
        public const string LEGACY_HEX_PROTECTED_ROOT = "Hexcreator";

        /// <summary>Subfolder under <see cref="PROTECTED_ROOT"/> for user import files.</summary>
        public const string IMPORT_FOLDER = "import";

        /// <summary>
        /// Builds the path string only and does not create the folder.
        /// </summary>
        public static string GetImportFolderPath()
        {
            return PROTECTED_ROOT + "/" + IMPORT_FOLDER;
        }

        /// <summary>Ensures <see cref="PROTECTED_ROOT"/> exists (first run / merged store). Returns whether the tree changed.</summary>
        public static bool EnsureProtectedRoot(StringStore store)
        {
            if (store == null)
            {
                return false;
            }

            // Migration runs first so that an existing legacy folder is renamed in place with its
            // children, rather than an empty protected folder being created beside it.
            bool changed = MigrateLegacyProtectedRoot(store);
            if (!IsFolder(store, PROTECTED_ROOT))
            {
                CreateFolder(store, PROTECTED_ROOT);
                changed = true;
            }

            return changed;
        }

        /// <summary>Renames a top-level <see cref="LEGACY_HEX_PROTECTED_ROOT"/> folder to <see cref="PROTECTED_ROOT"/> when the latter is absent.</summary>
        public static bool MigrateLegacyProtectedRoot(StringStore store)
        {
            if (store == null)
            {
                return false;
            }

            // When both folders exist, the legacy one is left as it is.
            if (IsFolder(store, PROTECTED_ROOT))
            {
                return false;
            }

            StringStoreNode legacy = store.Root.Children.FirstOrDefault(c => c.Name == LEGACY_HEX_PROTECTED_ROOT && c.IsFolder);
            if (legacy == null)
            {
                return false;
            }

            legacy.Name = PROTECTED_ROOT;
            // The Id is recomputed from the new path; ids of the folder's children are not
            // touched.
            legacy.Id = StringStoreIds.PathNodeId(PROTECTED_ROOT);
            return true;
        }

        /// <summary>Exact path segment <see cref="PROTECTED_ROOT"/> only (rejects e.g. <c>TetCreator2</c>).</summary>
        public static bool IsProtectedRoot(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // "/TetCreator/" also matches because empty segments are dropped, while "TetCreator/x"
            // does not.
            string[] parts = SplitPath(path);
            return parts.Length == 1 && parts[0] == PROTECTED_ROOT;
        }

        public static IEnumerable<NodeInfo> List(StringStore store, string path)
        {
            if (store == null)
            {
                return Enumerable.Empty<NodeInfo>();
            }

            StringStoreNode node = FindNode(store, path);
            if (node == null || !node.IsFolder)
            {
                return Enumerable.Empty<NodeInfo>();
            }

            // Folders come first, then names in case-insensitive order. The query is lazy, so it
            // reflects the tree when enumerated. An empty path lists the root, and a path such as
            // "a/" yields entries like "a/x" because CombinePath trims trailing slashes.
            return node.Children
                .OrderBy(c => c.IsFolder ? 0 : 1)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c => new NodeInfo(c.Name, c.IsFolder, CombinePath(path, c.Name)));
        }

        public static void CreateFolder(StringStore store, string path)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("path is empty", "path");
            }

            // The depth check uses the raw path's segment count before any node is created, so an
            // overly deep path adds nothing.
            StringStoreValidator.EnsureWithinDepthLimit(path);

            string[] parts = SplitPath(path);
            if (parts.Length == 0)
            {
                throw new ArgumentException("path is empty", "path");
            }

            StringStoreNode current = store.Root;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                // Existing folders are reused, so creating a path that already exists changes
                // nothing.
                StringStoreNode child = current.Children.FirstOrDefault(c => c.Name == part);
                if (child == null)
                {
                    child = new StringStoreNode(part, true)
                    {
                        Id = StringStoreIds.ForNewFolder(store, CombinePathFromParts(parts, i + 1))
                    };
                    current.Children.Add(child);
                }
                else if (!child.IsFolder)
                {
                    // Folders created for earlier segments in this loop remain in the tree when
                    // this throws.
                    throw new InvalidOperationException(
                        "Cannot create folder; a file already exists at: " + CombinePathFromParts(parts, i + 1));
                }

                current = child;
            }
        }

        public static bool Delete(StringStore store, string path)
        {
            if (store == null || string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (IsProtectedRoot(path))
            {
                return false;
            }

            string[] parts = SplitPath(path);
            if (parts.Length == 0)
            {
                return false;
            }

            StringStoreNode parent = store.Root;
            // Intermediate segments must be folders; the final segment may name a file or a
            // folder.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                parent = parent.Children.FirstOrDefault(c => c.Name == parts[i] && c.IsFolder);
                if (parent == null)
                {
                    return false;
                }
            }

            StringStoreNode target = parent.Children.FirstOrDefault(c => c.Name == parts[parts.Length - 1]);
            if (target == null)
            {
                return false;
            }

            // Removing the node drops its whole subtree with it.
            parent.Children.Remove(target);
            return true;
        }

        /// <returns>True if a node was renamed; false if missing or destination name exists.</returns>
        public static bool Rename(StringStore store, string oldPath, string newName)
        {
            if (store == null || string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newName))
            {
                return false;
            }

            // The new name must be a single segment.
            if (newName.Contains("/"))
            {
                return false;
            }

            if (IsProtectedRoot(oldPath))
            {
                return false;
            }

            string[] parts = SplitPath(oldPath);
            if (parts.Length == 0)
            {
                return false;
            }

            StringStoreNode parent = store.Root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                parent = parent.Children.FirstOrDefault(c => c.Name == parts[i] && c.IsFolder);
                if (parent == null)
                {
                    return false;
                }
            }

            StringStoreNode node = parent.Children.FirstOrDefault(c => c.Name == parts[parts.Length - 1]);
            if (node == null)
            {
                return false;
            }

            // Renaming to the same name succeeds without changes. Only Name is ever updated here;
            // Id is left as it is.
            if (node.Name == newName)
            {
                return true;
            }

            // The sibling name check is ordinal, so names differing only in case can coexist.
            if (parent.Children.Any(c => c.Name == newName))
            {
                return false;
            }

            node.Name = newName;
            return true;
        }

        /// <returns>True if source moved or already in destination; false if blocked/invalid target.</returns>
        public static bool Move(StringStore store, string srcPath, string destFolderPath)
        {
            if (store == null || string.IsNullOrEmpty(srcPath))
            {
                return false;
            }

            if (IsProtectedRoot(srcPath))
            {
                return false;
            }

            string[] srcParts = SplitPath(srcPath);
            if (srcParts.Length == 0)
            {
                return false;
            }

            StringStoreNode srcParent = store.Root;
            for (int i = 0; i < srcParts.Length - 1; i++)
            {
                srcParent = srcParent.Children.FirstOrDefault(c => c.Name == srcParts[i] && c.IsFolder);
                if (srcParent == null)
                {
                    return false;
                }
            }

            StringStoreNode source = srcParent.Children.FirstOrDefault(c => c.Name == srcParts[srcParts.Length - 1]);
            if (source == null)
            {
                return false;
            }

            StringStoreNode destParent;
            // An empty destination means the root.
            if (string.IsNullOrEmpty(destFolderPath))
            {
                destParent = store.Root;
            }
            else
            {
                destParent = FindNode(store, destFolderPath);
                if (destParent == null || !destParent.IsFolder)
                {
                    return false;
                }
            }

            // A node already in the destination folder counts as success, and this check runs
            // before the collision and depth checks.
            if (srcParent == destParent)
            {
                return true;
            }

            // Moving a folder into itself or its own subtree would create a cycle; the subtree is
            // searched by reference.
            if (source.IsFolder && IsDescendantOrSelf(source, destParent))
            {
                return false;
            }

            // Example: destination "a/b" has depth 2, and a folder holding one file has subtree
            // depth 2, so the total of 4 is compared with MaxPathDepth.
            if (StringStoreValidator.WouldExceedDepthAfterMove(destFolderPath, source))
            {
                return false;
            }

            if (destParent.Children.Any(c => c.Name == source.Name))
            {
                return false;
            }

            // The same node object is moved, so its descendants and ids travel with it.
            srcParent.Children.Remove(source);
            destParent.Children.Add(source);
            return true;
        }

        /// <summary>
        /// Depth-first search by reference identity, not by name.
        /// </summary>
        private static bool IsDescendantOrSelf(StringStoreNode ancestor, StringStoreNode candidate)
        {
            if (ReferenceEquals(ancestor, candidate))
            {
                return true;
            }

            foreach (StringStoreNode child in ancestor.Children)
            {
                if (IsDescendantOrSelf(child, candidate))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool Exists(StringStore store, string path)
        {
            return FindNode(store, path) != null;
        }

        public static bool IsFolder(StringStore store, string path)
        {
            StringStoreNode node = FindNode(store, path);
            return node != null && node.IsFolder;
        }

        public static bool IsFile(StringStore store, string path)
        {
            StringStoreNode node = FindNode(store, path);
            return node != null && !node.IsFolder;
        }

        /// <summary>
        /// Counts non-folder nodes in the whole tree; the root counts too if it is a file.
        /// </summary>
        public static int CountFiles(StringStore store)
        {
            if (store == null || store.Root == null)
            {
                return 0;
            }

            return CountFiles(store.Root);
        }

        private static int CountFiles(StringStoreNode node)
        {
            if (node == null)
            {
                return 0;
            }

            int count = node.IsFolder ? 0 : 1;
            if (node.Children == null)
            {
                return count;
            }

            for (int i = 0; i < node.Children.Count; i++)
            {
                count += CountFiles(node.Children[i]);
            }

            return count;
        }

        /// <summary>
        /// Trailing slashes are trimmed from the parent; the name is appended without checks.
        /// </summary>
        public static string CombinePath(string parent, string name)
        {
            if (string.IsNullOrEmpty(parent))
            {
                return name;
            }

            return parent.TrimEnd('/') + "/" + name;
        }

        /// <summary>
        /// An empty path returns the root. Unlike Delete, Rename and Move, intermediate segments
        /// are not required to be folders, so a file's Children are searched like any other node's.
        /// </summary>
        private static StringStoreNode FindNode(StringStore store, string path)
        {
            if (store == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(path))
            {
                return store.Root;
            }

            string[] parts = SplitPath(path);
            StringStoreNode current = store.Root;
            foreach (string part in parts)
            {
                current = current.Children.FirstOrDefault(c => c.Name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>
        /// "a//b/" gives ["a", "b"], and "/" gives an empty array.
        /// </summary>
        private static string[] SplitPath(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Joins the first count segments; for example, count 2 of a/b/c gives "a/b".
        /// </summary>
        private static string CombinePathFromParts(string[] parts, int count)
        {
            return string.Join("/", parts.Take(count));
        }
    }
}
