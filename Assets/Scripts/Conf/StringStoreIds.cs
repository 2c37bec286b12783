using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Node ids for sync. A folder takes an id derived from its path, so the same folder made on two devices
    /// (above all <see cref="StringStoreOps.PROTECTED_ROOT"/>) is one node on the server; entries take a random id.
    /// </summary>
    public static class StringStoreIds
    {
        public static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The same path always gives the same id: the 16 MD5 bytes of the UTF-8 path fill one
        /// Guid, printed as 32 hex digits.
        /// </summary>
        public static string PathNodeId(string path)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(path ?? ""));
            return new Guid(hash).ToString("N");
        }

        /// <summary>The path id, unless a node of the store already holds it (a folder renamed away from that path).</summary>
        public static string ForNewFolder(StringStore store, string path)
        {
            return ForNewFolder(CollectIds(store), path);
        }

        /// <summary>Gives every node below the root that has none an id.</summary>
        public static void EnsureIds(StringStore store)
        {
            // Ids are collected first so a path id is never handed out twice within the tree.
            EnsureIds(store.Root, "", CollectIds(store));
        }

        private static void EnsureIds(StringStoreNode folder, string path, HashSet<string> used)
        {
            foreach (StringStoreNode child in folder.Children)
            {
                string childPath = StringStoreOps.CombinePath(path, child.Name);
                if (string.IsNullOrEmpty(child.Id))
                {
                    child.Id = child.IsFolder ? ForNewFolder(used, childPath) : NewId();
                    // Added as it goes, so two same-named sibling folders, which share a path, do
                    // not both get the path id.
                    used.Add(child.Id);
                }

                EnsureIds(child, childPath, used);
            }
        }

        private static string ForNewFolder(HashSet<string> used, string path)
        {
            string id = PathNodeId(path);
            // A path id already held by another node, such as a folder renamed away from this
            // path, gives way to a random id.
            return used.Contains(id) ? NewId() : id;
        }

        private static HashSet<string> CollectIds(StringStore store)
        {
            var ids = new HashSet<string>();
            // An explicit stack instead of recursion; the visiting order is irrelevant because
            // only the set of ids is kept.
            var stack = new Stack<StringStoreNode>();
            stack.Push(store.Root);
            while (stack.Count > 0)
            {
                StringStoreNode node = stack.Pop();
                if (!string.IsNullOrEmpty(node.Id))
                {
                    ids.Add(node.Id);
                }

                foreach (StringStoreNode child in node.Children)
                {
                    stack.Push(child);
                }
            }

            return ids;
        }
    }
}
