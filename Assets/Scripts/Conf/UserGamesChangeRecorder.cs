using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>Turns the difference between two states of the saved games or of the settings into sync ops.</summary>
    public static class UserGamesChangeRecorder
    {
        /// <summary>The records with every parent before its children (nodes whose parent is absent come first).</summary>
        public static List<SyncNodeRecord> TopDown(Dictionary<string, SyncNodeRecord> flat)
        {
            var ordered = new List<SyncNodeRecord>();
            ILookup<string, SyncNodeRecord> byParent = flat.Values.ToLookup(r => r.ParentId ?? "");
            // Roots are the records whose parent id is not a key of flat. Nodes in a loop of
            // parents that never leaves flat are never queued, so they are left out of the result.
            var queue = new Queue<SyncNodeRecord>(flat.Values.Where(r => !flat.ContainsKey(r.ParentId ?? "")));
            var seen = new HashSet<string>();
            while (queue.Count > 0)
            {
                SyncNodeRecord record = queue.Dequeue();
                // Skips a NodeId that was already emitted, so no id appears twice in the result.
                if (!seen.Add(record.NodeId))
                {
                    continue;
                }

                ordered.Add(record);
                foreach (SyncNodeRecord child in byParent[record.NodeId])
                {
                    queue.Enqueue(child);
                }
            }

            return ordered;
        }

        /// <summary>Upserts for new or changed nodes (parents first), then deletes for vanished ones (children first).</summary>
        public static List<SyncOp> DiffTree(
            Dictionary<string, SyncNodeRecord> before,
            Dictionary<string, SyncNodeRecord> after,
            long now)
        {
            var ops = new List<SyncOp>();
            foreach (SyncNodeRecord record in TopDown(after))
            {
                SyncNodeRecord old;
                // A node that is new, or whose content differs from its earlier record, gets an
                // upsert. Unchanged nodes give no op.
                if (!before.TryGetValue(record.NodeId, out old) || !old.SameContentAs(record))
                {
                    ops.Add(SyncOp.Upsert(record, now));
                }
            }

            List<SyncNodeRecord> gone = TopDown(before);
            // Reading the top-down list backwards puts every child's delete before its parent's.
            for (int i = gone.Count - 1; i >= 0; i--)
            {
                if (!after.ContainsKey(gone[i].NodeId))
                {
                    ops.Add(SyncOp.Delete(gone[i].NodeId, now));
                }
            }

            return ops;
        }

        /// <summary>One set_setting op per key that is new or has another value.</summary>
        public static List<SyncOp> DiffSettings(JObject before, JObject after, long now)
        {
            var ops = new List<SyncOp>();
            foreach (JProperty prop in after.Properties())
            {
                JToken old = before[prop.Name];
                // Only keys in after are visited, so a key present only in before gives no op.
                if (old == null || !JToken.DeepEquals(old, prop.Value))
                {
                    // The value is cloned so the op shares no token with after.
                    ops.Add(SyncOp.SetSetting(prop.Name, prop.Value.DeepClone(), now));
                }
            }

            return ops;
        }
    }
}
