using System.Collections.Generic;

namespace Assets.Scripts.Conf
{
    /// <summary>One folder or saved entry of a <see cref="StringStore"/>; a file keeps its text in <see cref="Content"/>.</summary>
    public sealed class StringStoreNode
    {
        /// <summary>Stable id for sync; see <see cref="StringStoreIds"/>.</summary>
        public string Id { get; set; }

        /// <summary>
        /// Compared exactly (ordinal, case-sensitive) with a single path segment.
        /// </summary>
        public string Name { get; set; }

        public bool IsFolder { get; set; }

        /// <summary>
        /// Used only by entries; Save stores "" in place of null.
        /// </summary>
        public string Content { get; set; }

        /// <summary>Unix milliseconds of the last recorded change (0 = never synced).</summary>
        public long ChangedAt { get; set; }

        public List<StringStoreNode> Children { get; set; } = new List<StringStoreNode>();

        /// <summary>
        /// The only constructor, which Json.NET also uses when reading.
        /// </summary>
        public StringStoreNode(string name, bool isFolder)
        {
            Name = name;
            IsFolder = isFolder;
        }
    }
}
