/*
 * Saves one user's sync cache and pending op queue as two Json.NET files under
 * root/users/userId/appCode. Reads return null for a missing or unreadable file, and the Load
 * methods turn that into empty objects. Writes go to a .tmp file that then replaces the target.
 * Failures are logged and never thrown, so callers cannot tell a failed save from a successful
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    // Persistence is separate from UserSyncSession so tests can point
    // it at a temp directory instead of Application.persistentDataPath.
    public sealed class UserSyncStore
    {
        private const string CacheFileName = "cache.json";
        private const string PendingFileName = "pending_ops.json";

        /// <summary>
        /// Null members are left out when writing. MaxDepth limits how deeply nested JSON may be on
        /// reading.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MaxDepth = 64
        };

        /// <summary>
        /// Read only when a store is constructed, so changing it later does not move existing
        /// stores.
        /// </summary>
        public static string RootOverrideForTests;

        public int UserId { get; }
        public string AppCode { get; }
        public string Folder { get; }

        public UserSyncStore(int userId, string appCode)
        {
            UserId = userId;
            // For example, user 42 with an empty appCode uses root/users/42/app.
            AppCode = string.IsNullOrEmpty(appCode) ? "app" : appCode;
            Folder = Path.Combine(BaseFolder(), userId.ToString(), AppCode);
        }

        public static string BaseFolder()
        {
            string root = string.IsNullOrEmpty(RootOverrideForTests)
                ? Application.persistentDataPath
                : RootOverrideForTests;
            return Path.Combine(root, "users");
        }

        /// <summary>
        /// True if either file is present, so a user who has only queued ops still counts.
        /// </summary>
        public bool Exists { get { return File.Exists(Path.Combine(Folder, CacheFileName)) || File.Exists(Path.Combine(Folder, PendingFileName)); } }

        public UserSyncCache LoadCache()
        {
            return Read<UserSyncCache>(CacheFileName) ?? new UserSyncCache();
        }

        public List<SyncOp> LoadPending()
        {
            return Read<List<SyncOp>>(PendingFileName) ?? new List<SyncOp>();
        }

        public void SaveCache(UserSyncCache cache)
        {
            Write(CacheFileName, cache ?? new UserSyncCache());
        }

        public void SavePending(List<SyncOp> pending)
        {
            Write(PendingFileName, pending ?? new List<SyncOp>());
        }

        public void Delete()
        {
            try
            {
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            }
            catch (Exception e)
            {
                // Best effort: a failed delete is only logged.
                Debug.LogWarning("USER_SYNC: could not delete " + Folder + ". " + e.Message);
            }
        }

        /// <summary>
        /// A missing file returns null without logging; a parse or IO error is logged and also
        /// returns null.
        /// </summary>
        private T Read<T>(string fileName) where T : class
        {
            string path = Path.Combine(Folder, fileName);
            try
            {
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSettings);
            }
            catch (Exception e)
            {
                Debug.LogWarning("USER_SYNC: could not read " + path + ". " + e.Message);
                return null;
            }
        }

        private void Write(string fileName, object value)
        {
            string path = Path.Combine(Folder, fileName);
            // Writing to a temp file first means that if serializing or writing fails, the
            // existing file is left as it was.
            string tmp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Folder);
                string json = JsonConvert.SerializeObject(value, JsonSettings);
                File.WriteAllText(tmp, json);
                try
                {
                    // File.Move does not overwrite an existing file, so the old one is deleted
                    // first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                catch (Exception replaceError)
                {
                    // The fallback writes the same JSON directly to the target and then removes
                    // the temp file.
                    Debug.LogWarning("USER_SYNC: replace failed, writing directly. " + replaceError.Message);
                    File.WriteAllText(path, json);
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("USER_SYNC: could not write " + path + ". " + e.Message);
            }
        }
    }
}
