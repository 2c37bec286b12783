/*
 * Server-confirmed sync state written as JSON: the last server version and score, whether any
 * server reply has arrived, node records keyed by id, and the settings object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Scripting;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Keeps Unity's code stripping from removing a type that Json.NET creates only through
    /// reflection.
    /// </summary>
    [Preserve]
    public sealed class UserSyncCache
    {
        [JsonProperty("version")]
        public long Version;

        [JsonProperty("total_score")]
        public long TotalScore;

        [JsonProperty("received_from_server")]
        public bool ReceivedFromServer;

        [JsonProperty("nodes")]
        public Dictionary<string, SyncNodeRecord> Nodes = new Dictionary<string, SyncNodeRecord>();

        [JsonProperty("settings")]
        public JObject Settings = new JObject();
    }
}
