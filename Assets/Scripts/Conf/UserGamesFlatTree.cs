using System;
using System.Collections.Generic;
using System.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// The saved-games tree as sync records keyed by node id (the root left out; top-level nodes have parent "").
    /// Unlike <c>UserGamesTreeFlatRows</c>, which makes rows for the screen, this is the form the server keeps.
    /// </summary>
    public static class UserGamesFlatTree
    {
        public static Dictionary<string, SyncNodeRecord> Flatten(StringStore store)
        {
            var flat = new Dictionary<string, SyncNodeRecord>();
            // The root is left out; its children get the parent id "".
            Flatten(store.Root, "", flat);
            return flat;
        }

        private static void Flatten(StringStoreNode folder, string parentId, Dictionary<string, SyncNodeRecord> flat)
        {
            foreach (StringStoreNode node in folder.Children)
            {
                // The walk is depth-first and each record comes right after its parent. A later
                // node with an id already seen overwrites the earlier record.
                flat[node.Id] = new SyncNodeRecord
                {
                    NodeId = node.Id,
                    ParentId = parentId,
                    Name = node.Name,
                    IsFolder = node.IsFolder,
                    Content = node.IsFolder ? null : (node.Content ?? ""),
                    ChangedAt = node.ChangedAt
                };
                Flatten(node, node.Id, flat);
            }
        }

        public static Dictionary<string, SyncNodeRecord> Clone(Dictionary<string, SyncNodeRecord> flat)
        {
            var copy = new Dictionary<string, SyncNodeRecord>();
            foreach (KeyValuePair<string, SyncNodeRecord> pair in flat)
            {
                copy[pair.Key] = pair.Value.Clone();
            }

            return copy;
        }

        /// <summary>A node from a sync answer: stored as sent, or removed when it is marked deleted.</summary>
        public static void ApplyServerNode(Dictionary<string, SyncNodeRecord> flat, SyncNodeRecord record)
        {
            // Records without an id are ignored.
            if (record == null || string.IsNullOrEmpty(record.NodeId))
            {
                return;
            }

            if (record.Deleted)
            {
                flat.Remove(record.NodeId);
            }
            else
            {
                flat[record.NodeId] = record.Clone();
            }
        }

        /// <summary>A pending local op: an upsert replaces the node; a delete takes the node and everything below it.</summary>
        public static void ApplyOp(Dictionary<string, SyncNodeRecord> flat, SyncOp op)
        {
            if (op.Kind == SyncOpKinds.UpsertNode)
            {
                SyncNodeRecord existing;
                // existing is null for a node not yet cached. Its Version is carried into the new
                // record, and a new node gets 0.
                flat.TryGetValue(op.NodeId, out existing);
                // Missing fields default: not a folder, name "", ChangedAt 0.
                bool isFolder = op.IsFolder ?? false;
                flat[op.NodeId] = new SyncNodeRecord
                {
                    NodeId = op.NodeId,
                    ParentId = op.ParentId ?? "",
                    Name = op.Name ?? "",
                    IsFolder = isFolder,
                    Content = isFolder ? null : (op.Content ?? ""),
                    ChangedAt = op.ChangedAt ?? 0,
                    Version = existing != null ? existing.Version : 0
                };
            }
            else if (op.Kind == SyncOpKinds.DeleteNode)
            {
                // The set grows pass by pass until a pass adds nothing. Needed because flat's
                // order may list a child before its parent; there is one extra pass per level
                // below the deleted node.
                var doomed = new HashSet<string> { op.NodeId };
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    foreach (SyncNodeRecord record in flat.Values)
                    {
                        // Add is false for an id already doomed, so grew only turns true on a real
                        // addition.
                        if (doomed.Contains(record.ParentId ?? "") && doomed.Add(record.NodeId))
                        {
                            grew = true;
                        }
                    }
                }

                // Removal waits until the scan is over, because changing a Dictionary while
                // enumerating it throws.
                foreach (string id in doomed)
                {
                    flat.Remove(id);
                }
            }
        }

        /// <summary>
        /// The tree again. A node whose parent is missing or is not a folder is left out, with all below it,
        /// and so is a loop of parents that never reaches the root.
        /// </summary>
        public static StringStore Build(Dictionary<string, SyncNodeRecord> flat)
        {
            var store = new StringStore();
            ILookup<string, SyncNodeRecord> byParent = flat.Values.ToLookup(r => r.ParentId ?? "");
            var pending = new Stack<KeyValuePair<string, StringStoreNode>>();
            // The walk starts at the root, whose children are the records with parent "".
            pending.Push(new KeyValuePair<string, StringStoreNode>("", store.Root));
            while (pending.Count > 0)
            {
                KeyValuePair<string, StringStoreNode> parent = pending.Pop();
                // Children are added in ordinal name order, not in the order of flat.
                foreach (SyncNodeRecord record in byParent[parent.Key].OrderBy(r => r.Name, StringComparer.Ordinal))
                {
                    var node = new StringStoreNode(record.Name, record.IsFolder)
                    {
                        Id = record.NodeId,
                        Content = record.IsFolder ? null : (record.Content ?? ""),
                        ChangedAt = record.ChangedAt
                    };
                    parent.Value.Children.Add(node);
                    // Only folders are pushed, so records under a file never appear. A node
                    // reachable only through a loop is never reached from "".
                    if (node.IsFolder)
                    {
                        pending.Push(new KeyValuePair<string, StringStoreNode>(node.Id, node));
                    }
                }
            }

            return store;
        }
    }
}
