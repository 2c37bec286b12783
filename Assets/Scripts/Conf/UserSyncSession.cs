/*
 * Runs the one current sync session per user. It keeps a server-confirmed cache and a queue of
 * pending ops, and saves both through UserSyncStore. The Record methods diff local state against
 * the last recorded baseline, add ops to the queue, and save it. TakeBatch copies ops from the
 * front of the queue. ApplyResponse drops the ops the server acknowledged, merges the server data
 * into the cache, and saves. ApplyViewTo replays the pending ops over a copy of the cache, pushes
 * the result into UserConf, and resets the baselines. Open must come first, because Cache and
 * Pending are set only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Auth;
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Conf
{
    public sealed class UserSyncSession
    {
        public static UserSyncSession Current { get; private set; }
        /// <summary>
        /// Gives the Unix time in milliseconds for every timestamp set here. It is assignable, so
        /// callers can substitute a fixed clock.
        /// </summary>
        public static Func<long> Clock = delegate { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); };

        public int UserId { get; }
        public UserSyncStore Store { get; }
        public UserSyncCache Cache { get; private set; }
        public List<SyncOp> Pending { get; private set; }
        public int PendingCount { get { return Pending.Count; } }

        /// <summary>
        /// These baselines hold what the user's state looked like at the last ApplyViewTo or Record
        /// call. Diffs are taken against them, so only changes made since then become ops.
        /// </summary>
        private Dictionary<string, SyncNodeRecord> recordedTree = new Dictionary<string, SyncNodeRecord>();
        private JObject recordedSettings = new JObject();
        private long recordedScore;

        private UserSyncSession(int userId, string appCode)
        {
            UserId = userId;
            Store = new UserSyncStore(userId, appCode);
        }

        /// <summary>
        /// Closes any previous session without deleting its files. On import, it queues a snapshot
        /// of every local node and setting. Because Enqueue replaces ops for the same node id or
        /// key, the snapshot overrides matching ops loaded from disk. Current is set before
        /// ApplyViewTo overwrites conf with the cache plus pending ops.
        /// </summary>
        public static UserSyncSession Open(UserConf conf, int userId, string appCode, bool importLocalData)
        {
            Close(false);
            var s = new UserSyncSession(userId, appCode);
            s.Cache = s.Store.LoadCache();
            s.Pending = s.Store.LoadPending();
            if (importLocalData && conf != null)
            {
                StringStoreIds.EnsureIds(conf.MyUserGames);
                foreach (var op in BuildSnapshotOps(conf.MyUserGames, ParseSettings(conf.GetGameSettingsJson()), Clock()))
                {
                    s.Enqueue(op);
                }
                s.Store.SavePending(s.Pending);
            }
            Current = s;
            s.ApplyViewTo(conf);
            return s;
        }

        /// <summary>
        /// Clears Current before deleting, so no caller sees a session whose folder is already
        /// gone.
        /// </summary>
        public static void Close(bool deleteData)
        {
            var s = Current;
            Current = null;
            if (s != null && deleteData)
            {
                s.Store.Delete();
            }
        }

        // Local data expressed as ops, so it can be imported by the server.
        public static List<SyncOp> BuildSnapshotOps(StringStore tree, JObject settings, long changedAt)
        {
            // Every op gets the same changedAt. Settings values are deep-cloned, so later edits to
            // the input object do not change queued ops.
            var ops = new List<SyncOp>();
            if (tree != null)
            {
                foreach (var record in UserGamesChangeRecorder.TopDown(UserGamesFlatTree.Flatten(tree)))
                {
                    ops.Add(SyncOp.Upsert(record, changedAt));
                }
            }
            if (settings != null)
            {
                foreach (var prop in settings.Properties())
                {
                    ops.Add(SyncOp.SetSetting(prop.Name, prop.Value.DeepClone(), changedAt));
                }
            }
            return ops;
        }

        public void RecordUserGames(StringStore store)
        {
            if (store == null) return;
            StringStoreIds.EnsureIds(store);
            var now = Clock();
            var currentTree = UserGamesFlatTree.Flatten(store);
            var ops = UserGamesChangeRecorder.DiffTree(recordedTree, currentTree, now);
            // When there are no changes, the baseline is left as it was.
            if (ops.Count == 0) return;

            // Each upsert stamps "now" on both the new baseline record and the live node, so the
            // stored tree and the baseline carry the same timestamp as the op.
            var nodes = IndexById(store);
            foreach (var op in ops)
            {
                if (op.Kind == "upsert_node")
                {
                    SyncNodeRecord record;
                    if (currentTree.TryGetValue(op.NodeId, out record))
                    {
                        record.ChangedAt = now;
                    }
                    StringStoreNode node;
                    if (nodes.TryGetValue(op.NodeId, out node))
                    {
                        node.ChangedAt = now;
                    }
                }
                Enqueue(op);
            }
            recordedTree = currentTree;
            Store.SavePending(Pending);
        }

        public void RecordSettings(string settingsJson)
        {
            var current = ParseSettings(settingsJson);
            var ops = UserGamesChangeRecorder.DiffSettings(recordedSettings, current, Clock());
            // The baseline is updated even when no op results. Unparseable JSON counts as an empty
            // object.
            recordedSettings = current;
            if (ops.Count == 0) return;
            foreach (var op in ops) Enqueue(op);
            Store.SavePending(Pending);
        }

        public void RecordScore(long score)
        {
            // For example, a baseline of 100 and a score of 130 queue add_score +30. A lower score
            // queues a negative delta.
            var delta = score - recordedScore;
            recordedScore = score;
            if (delta == 0) return;
            Enqueue(SyncOp.AddScore(delta));
            Store.SavePending(Pending);
        }

        /// <summary>
        /// Keeps at most one pending node op per node id and one set_setting per key. The newest op
        /// replaces the old one and moves to the end, so upsert A followed by delete A leaves only
        /// delete A. add_score ops are always appended. This method does not save the queue;
        /// callers do that.
        /// </summary>
        public void Enqueue(SyncOp op)
        {
            if (op == null) return;
            if (op.Kind == "upsert_node" || op.Kind == "delete_node")
            {
                Pending.RemoveAll(delegate(SyncOp p)
                {
                    return (p.Kind == "upsert_node" || p.Kind == "delete_node") && p.NodeId == op.NodeId;
                });
            }
            else if (op.Kind == "set_setting")
            {
                Pending.RemoveAll(delegate(SyncOp p) { return p.Kind == "set_setting" && p.Key == op.Key; });
            }
            Pending.Add(op);
        }

        /// <summary>
        /// Returns a copy of up to max ops from the front of the queue, and at least one even when
        /// max is 0 or less. Nothing is removed here; ApplyResponse removes ops by id.
        /// </summary>
        public List<SyncOp> TakeBatch(int max)
        {
            return Pending.Take(Math.Max(1, max)).ToList();
        }

        public long SinceVersion
        {
            // Stays 0 until a server reply has been applied, so the first request asks for a full
            // snapshot.
            get { return Cache.ReceivedFromServer ? Cache.Version : 0; }
        }

        // sinceVersion is what the request was actually sent with. When it was a
        // cold start (0) the reply is a full snapshot and is a complete replacement;
        // otherwise it is a delta on top of the cache.
        public bool ApplyResponse(SyncResponseDto response, ICollection<string> sentOpIds, long sinceVersion, UserConf conf)
        {
            if (response == null) return false;
            var sent = new HashSet<string>(sentOpIds ?? Array.Empty<string>());
            // Sent ops are removed even when the session was taken over. Ops queued after the
            // batch was sent keep their place.
            Pending.RemoveAll(delegate(SyncOp p) { return sent.Contains(p.OpId); });
            if (response.SessionTakenOver)
            {
                // A taken-over session saves only the reduced queue and leaves the cache
                // untouched.
                Store.SavePending(Pending);
                return false;
            }

            if (sinceVersion == 0)
            {
                // A cold-start reply replaces the cache, so nodes or settings the server no longer
                // has do not survive.
                Cache.Nodes = new Dictionary<string, SyncNodeRecord>();
                Cache.Settings = new JObject();
            }

            foreach (var record in response.Nodes ?? new List<SyncNodeRecord>())
            {
                UserGamesFlatTree.ApplyServerNode(Cache.Nodes, record);
            }
            foreach (var setting in response.Settings ?? new List<SyncSettingRecord>())
            {
                if (string.IsNullOrEmpty(setting.Key)) continue;
                // A null value is stored as JSON null; the key is not removed.
                Cache.Settings[setting.Key] = setting.Value != null ? setting.Value.DeepClone() : JValue.CreateNull();
            }
            // This is read before ReceivedFromServer is set below, so it reflects whether this is
            // the first reply applied.
            bool wasFresh = !Cache.ReceivedFromServer;
            // A negative server score is stored as 0.
            Cache.TotalScore = Math.Max(0, response.TotalScore);
            Cache.Version = response.Version;
            Cache.ReceivedFromServer = true;
            Store.SaveCache(Cache);
            Store.SavePending(Pending);
            ApplyViewTo(conf);

            // When a fresh session has received no settings and none are queued,
            // the locally recorded settings are queued for upload.
            bool serverEmpty = Cache.Settings.Count == 0
                && !Pending.Any(delegate(SyncOp p) { return p.Kind == "set_setting"; });
            if (wasFresh && serverEmpty)
            {
                // Queues each setting recorded by the ApplyViewTo call just above, stamped with
                // the current time. The method then returns true if the queue is non-empty after
                // this, whatever kind of ops it holds.
                foreach (var prop in recordedSettings.Properties())
                {
                    Enqueue(SyncOp.SetSetting(prop.Name, prop.Value.DeepClone(), Clock()));
                }
                Store.SavePending(Pending);
                return Pending.Count > 0;
            }
            return false;
        }

        public void ApplyViewTo(UserConf conf)
        {
            if (conf == null) return;
            // Works on copies, so replaying pending ops never changes the cache itself.
            var tree = UserGamesFlatTree.Clone(Cache.Nodes);
            var settings = (JObject)Cache.Settings.DeepClone();
            long score = Cache.TotalScore;
            foreach (var op in Pending)
            {
                switch (op.Kind)
                {
                    case "upsert_node":
                    case "delete_node":
                        UserGamesFlatTree.ApplyOp(tree, op);
                        break;
                    case "set_setting":
                        if (!string.IsNullOrEmpty(op.Key)) settings[op.Key] = op.Value != null ? op.Value.DeepClone() : JValue.CreateNull();
                        break;
                    case "add_score":
                        // For example, a cache score of 50 with pending +10 and -80 gives -20,
                        // which is passed on as 0.
                        score += op.Delta ?? 0;
                        break;
                }
            }
            conf.ApplySyncedView(UserGamesFlatTree.Build(tree), settings, Math.Max(0, score));
            // The baselines are read back from conf after the update, so they match what conf
            // actually holds.
            recordedTree = UserGamesFlatTree.Flatten(conf.MyUserGames);
            recordedSettings = ParseSettings(conf.GetGameSettingsJson());
            recordedScore = conf.GetTotalScoreValue();
        }

        private static JObject ParseSettings(string json)
        {
            if (string.IsNullOrEmpty(json)) return new JObject();
            // A missing value, invalid JSON, or JSON whose top level is not an object all give an
            // empty object.
            try { return JObject.Parse(json); } catch (Exception) { return new JObject(); }
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack. At most MaxTreeVisitCount pops are
        /// made, and any nodes beyond that are left out. If two nodes share an id, the one visited
        /// later wins.
        /// </summary>
        private static Dictionary<string, StringStoreNode> IndexById(StringStore store)
        {
            var index = new Dictionary<string, StringStoreNode>();
            var stack = new Stack<StringStoreNode>();
            if (store != null && store.Root != null) stack.Push(store.Root);
            int guard = 0;
            while (stack.Count > 0 && guard++ < StringStoreLimits.MaxTreeVisitCount)
            {
                var node = stack.Pop();
                if (node == null) continue;
                if (!string.IsNullOrEmpty(node.Id)) index[node.Id] = node;
                if (node.Children != null)
                {
                    foreach (var child in node.Children) stack.Push(child);
                }
            }
            return index;
        }
    }
}
