// SKELETON (issue 4): compiles the callers; real behaviour pending.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>The sync ops that turn one recorded state of the games and settings into another.</summary>
    public static class UserGamesChangeRecorder
    {
        public static List<SyncNodeRecord> TopDown(Dictionary<string, SyncNodeRecord> tree)
        {
            return new List<SyncNodeRecord>();
        }

        public static List<SyncOp> DiffTree(Dictionary<string, SyncNodeRecord> recorded, Dictionary<string, SyncNodeRecord> current, long changedAt)
        {
            return new List<SyncOp>();
        }

        public static List<SyncOp> DiffSettings(JObject recorded, JObject current, long changedAt)
        {
            return new List<SyncOp>();
        }
    }
}
