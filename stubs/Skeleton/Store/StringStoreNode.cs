// SKELETON (issue 4): compiles the callers; real behaviour pending.
using System.Collections.Generic;

namespace Assets.Scripts.Conf
{
    /// <summary>One folder or file of a <see cref="StringStore"/>.</summary>
    public class StringStoreNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public List<StringStoreNode> Children { get; set; } = new List<StringStoreNode>();
        public long ChangedAt { get; set; }

        public StringStoreNode(string name, bool isFolder)
        {
            Name = name;
            IsFolder = isFolder;
        }
    }
}
