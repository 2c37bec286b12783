/*
 * Fetches the current player's collectibles from the server and turns the untyped JSON answer into
 * CollectibleEntry objects, each listing the tournaments that granted it. GetMine is a coroutine:
 * it waits for the GET, parses the body with the CompetitionApi readers, then passes both the raw
 * ApiResult and the list to the callback. The caller can therefore tell a failed call from an
 * empty collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Assets.Scripts.Auth.CollectibleApi
{
    /// <summary>A collectible the player holds, with the tournaments it came from.</summary>
    public sealed class CollectibleEntry
    {
        public int id;
        public string code;
        public string name;
        public int rating;
        public string image_url;
        public int quantity;
        public DateTime? last_granted_at;
        /// <summary>
        /// Starts as an empty list, so an entry whose JSON has no sources key still has an empty,
        /// non-null sources list.
        /// </summary>
        public List<CollectibleSource> sources = new List<CollectibleSource>();
    }

    public sealed class CollectibleSource
    {
        public int tournament_id;
        public string tournament_name;
        public string prize_name;
        public int quantity;
        public DateTime? last_granted_at;
    }

    /// <summary>The player's collectibles (the awards bar and gallery).</summary>
    public static class CollectibleClient
    {
        public static IEnumerator GetMine(Action<ApiResult, List<CollectibleEntry>> onComplete)
        {
            ApiResult result = null;
            // The query names the app and, for a player who is not logged in, the installation id;
            // the token goes along only when the session counts as logged in.
            yield return GServerAPIClient.Get(
                "/collectibles/me?" + CompetitionApi.QuerySuffix(),
                r => result = r, CompetitionApi.UseAuth());
            List<CollectibleEntry> list = null;
            // The list stays null when the call failed or the body is empty; a successful body
            // without an items array yields an empty list instead.
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Body))
                list = Parse(result.Body);
            onComplete?.Invoke(result, list);
        }

        private static List<CollectibleEntry> Parse(string json)
        {
            var list = new List<CollectibleEntry>();
            foreach (var d in CompetitionApi.ReadItems(json))
            {
                var entry = new CollectibleEntry
                {
                    id              = CompetitionApi.ReadInt(d, "id", 0),
                    code            = CompetitionApi.ReadString(d, "code"),
                    name            = CompetitionApi.ReadString(d, "name"),
                    rating          = CompetitionApi.ReadInt(d, "rating", 0),
                    image_url       = CompetitionApi.ReadString(d, "image_url"),
                    quantity        = CompetitionApi.ReadInt(d, "quantity", 0),
                    last_granted_at = CompetitionApi.ReadDateTime(d, "last_granted_at")
                };
                if (d.TryGetValue("sources", out var raw) && raw is List<object> sources)
                {
                    foreach (var item in sources)
                    {
                        // Elements of sources that are not JSON objects are skipped without
                        // affecting the rest.
                        if (!(item is Dictionary<string, object> s)) continue;
                        entry.sources.Add(new CollectibleSource
                        {
                            tournament_id   = CompetitionApi.ReadInt(s, "tournament_id", 0),
                            tournament_name = CompetitionApi.ReadString(s, "tournament_name"),
                            prize_name      = CompetitionApi.ReadString(s, "prize_name"),
                            quantity        = CompetitionApi.ReadInt(s, "quantity", 0),
                            last_granted_at = CompetitionApi.ReadDateTime(s, "last_granted_at")
                        });
                    }
                }
                list.Add(entry);
            }
            return list;
        }
    }
}
