/*
 * JSON wire DTOs for store sync, mapped to snake_case names through Newtonsoft attributes.
 * [Preserve] keeps Unity's code stripping from removing these types, which are reached only
 * through reflection. A SyncRequestDto carries a device id, a version number and a list of SyncOp,
 * where Kind selects which optional fields are filled and unset ones are omitted from the output.
 * A SyncResponseDto returns a version, node and setting records, an applied count, a total score
 * and a session flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Wire format for TetCreator store sync.
    /// </summary>
    [Preserve]
    public sealed class SyncNodeRecord
    {
        [JsonProperty("node_id")]
        public string NodeId = "";

        [JsonProperty("parent_id")]
        public string ParentId = "";

        [JsonProperty("name")]
        public string Name = "";

        [JsonProperty("is_folder")]
        public bool IsFolder;

        [JsonProperty("content")]
        public string Content;

        [JsonProperty("deleted")]
        public bool Deleted;

        [JsonProperty("changed_at")]
        public long ChangedAt;

        [JsonProperty("version")]
        public long Version;

        /// <summary>
        /// This is a shallow copy; every field is a value type or an immutable string, so the copy
        /// can be edited independently.
        /// </summary>
        public SyncNodeRecord Clone()
        {
            return (SyncNodeRecord)MemberwiseClone();
        }

        /// <summary>
        /// Compares how a node looks, not NodeId, Deleted, ChangedAt or Version. Folders ignore
        /// Content, and null and empty content compare as equal.
        /// </summary>
        public bool SameContentAs(SyncNodeRecord other)
        {
            if (other == null)
            {
                return false;
            }

            if (ParentId != other.ParentId
                || Name != other.Name
                || IsFolder != other.IsFolder)
            {
                return false;
            }

            if (IsFolder)
            {
                return true;
            }

            return (Content ?? "") == (other.Content ?? "");
        }
    }

    [Preserve]
    public sealed class SyncSettingRecord
    {
        [JsonProperty("key")]
        public string Key = "";

        [JsonProperty("value")]
        public JToken Value;

        [JsonProperty("changed_at")]
        public long ChangedAt;

        [JsonProperty("version")]
        public long Version;
    }

    [Preserve]
    public sealed class SyncOp
    {
        [JsonProperty("op_id")]
        public string OpId = "";

        [JsonProperty("kind")]
        public string Kind = "";

        /// <summary>
        /// Nullable fields with Ignore let each kind of op leave out the members it does not use.
        /// </summary>
        [JsonProperty("changed_at", NullValueHandling = NullValueHandling.Ignore)]
        public long? ChangedAt;

        [JsonProperty("node_id", NullValueHandling = NullValueHandling.Ignore)]
        public string NodeId;

        [JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentId;

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name;

        [JsonProperty("is_folder", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsFolder;

        [JsonProperty("content", NullValueHandling = NullValueHandling.Ignore)]
        public string Content;

        [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
        public string Key;

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Value;

        [JsonProperty("delta", NullValueHandling = NullValueHandling.Ignore)]
        public long? Delta;

        /// <summary>
        /// Each call gets a fresh OpId, so two ops built from the same record are distinct. Folder
        /// content is null and therefore omitted; null file content is sent as "", and a null
        /// ParentId is sent as "".
        /// </summary>
        public static SyncOp Upsert(SyncNodeRecord node, long changedAt)
        {
            return new SyncOp
            {
                OpId = StringStoreIds.NewId(),
                Kind = "upsert_node",
                ChangedAt = changedAt,
                NodeId = node.NodeId,
                ParentId = node.ParentId ?? "",
                Name = node.Name,
                IsFolder = node.IsFolder,
                Content = node.IsFolder ? null : (node.Content ?? "")
            };
        }

        /// <summary>
        /// A delete op carries only the node id and the time.
        /// </summary>
        public static SyncOp Delete(string nodeId, long changedAt)
        {
            return new SyncOp
            {
                OpId = StringStoreIds.NewId(),
                Kind = "delete_node",
                ChangedAt = changedAt,
                NodeId = nodeId
            };
        }

        public static SyncOp SetSetting(string key, JToken value, long changedAt)
        {
            return new SyncOp
            {
                OpId = StringStoreIds.NewId(),
                Kind = "set_setting",
                ChangedAt = changedAt,
                Key = key,
                Value = value
            };
        }

        /// <summary>
        /// ChangedAt stays null here, so the score op is written without it.
        /// </summary>
        public static SyncOp AddScore(long delta)
        {
            return new SyncOp
            {
                OpId = StringStoreIds.NewId(),
                Kind = "add_score",
                Delta = delta
            };
        }
    }

    [Preserve]
    public sealed class SyncRequestDto
    {
        [JsonProperty("since_version")]
        public long SinceVersion;

        [JsonProperty("device_id")]
        public string DeviceId = "";

        [JsonProperty("ops")]
        public List<SyncOp> Ops = new List<SyncOp>();
    }

    [Preserve]
    public sealed class SyncResponseDto
    {
        [JsonProperty("version")]
        public long Version;

        [JsonProperty("nodes")]
        public List<SyncNodeRecord> Nodes = new List<SyncNodeRecord>();

        [JsonProperty("settings")]
        public List<SyncSettingRecord> Settings = new List<SyncSettingRecord>();

        [JsonProperty("applied")]
        public int Applied;

        [JsonProperty("total_score")]
        public long TotalScore;

        [JsonProperty("session_taken_over")]
        public bool SessionTakenOver;
    }
}
