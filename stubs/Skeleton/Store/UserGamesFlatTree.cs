// SKELETON (issue 4): compiles the callers; real behaviour pending.
using System.Collections.Generic;

namespace Assets.Scripts.Conf
{
    /// <summary>The saved-games tree as sync records by node id (not the screen rows of UserGamesTreeFlatRows).</summary>
    public static class UserGamesFlatTree
    {
        public static Dictionary<string, SyncNodeRecord> Flatten(StringStore store)
        {
            return new Dictionary<string, SyncNodeRecord>();
        }

        public static Dictionary<string, SyncNodeRecord> Clone(Dictionary<string, SyncNodeRecord> tree)
        {
            return new Dictionary<string, SyncNodeRecord>();
        }

        public static void ApplyServerNode(Dictionary<string, SyncNodeRecord> tree, SyncNodeRecord record)
        {
        }

        public static void ApplyOp(Dictionary<string, SyncNodeRecord> tree, SyncOp op)
        {
        }

        public static StringStore Build(Dictionary<string, SyncNodeRecord> tree)
        {
            return null;
        }
    }
}
