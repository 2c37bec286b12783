using System;
using System.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// The saved-games tree: folders and text entries addressed by <c>/</c> paths below an unnamed root.
    /// Tree edits live in <see cref="StringStoreOps"/>; JSON in <see cref="StringStoreJson"/>.
    /// </summary>
    public sealed class StringStore
    {
        /// <summary>
        /// The root has an empty name and never appears in a path; its children are the first path
        /// segment.
        /// </summary>
        public StringStoreNode Root { get; set; } = new StringStoreNode("", true);

        /// <summary>Writes <paramref name="content"/> at <paramref name="path"/>, creating missing folders on the way.</summary>
        public void Save(string path, string content)
        {
            // Empty segments are dropped, so "/a//b/" addresses the same entry as "a/b".
            string[] parts = (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                throw new ArgumentException("path is empty", "path");
            }

            // Checked before any folder is created, so a path that is too deep throws with the
            // tree unchanged.
            StringStoreValidator.EnsureWithinDepthLimit(path);
            if (parts.Length > 1)
            {
                StringStoreOps.CreateFolder(this, string.Join("/", parts, 0, parts.Length - 1));
            }

            // For a one-segment path, Find with a count of 0 returns the root.
            StringStoreNode parent = Find(parts, parts.Length - 1);
            StringStoreNode file = parent.Children.FirstOrDefault(c => c.Name == parts[parts.Length - 1]);
            if (file == null)
            {
                // A new entry takes a random id; an existing entry keeps its id and only its text
                // is replaced.
                file = new StringStoreNode(parts[parts.Length - 1], false) { Id = StringStoreIds.NewId() };
                parent.Children.Add(file);
            }
            else if (file.IsFolder)
            {
                throw new InvalidOperationException("Cannot save; a folder already exists at: " + path);
            }

            file.Content = content ?? "";
        }

        /// <summary>The text saved at <paramref name="path"/>, or null when no entry is there.</summary>
        public string Load(string path)
        {
            string[] parts = (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Null when any segment is missing; a path that ends at a folder also yields null.
            StringStoreNode node = parts.Length == 0 ? null : Find(parts, parts.Length);
            return node != null && !node.IsFolder ? node.Content : null;
        }

        private StringStoreNode Find(string[] parts, int count)
        {
            StringStoreNode current = Root;
            for (int i = 0; i < count && current != null; i++)
            {
                current = current.Children.FirstOrDefault(c => c.Name == parts[i]);
            }

            return current;
        }
    }
}
