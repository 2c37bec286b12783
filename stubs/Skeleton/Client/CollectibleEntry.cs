// SKELETON (issue 5): compiles the callers; real behaviour pending.
using System;
using System.Collections.Generic;

namespace Assets.Scripts.Auth.CollectibleApi
{
    /// <summary>One collectible the player holds, with the tournaments it came from.</summary>
    public class CollectibleEntry
    {
        public int id;
        public string code;
        public string name;
        public int rating;
        public string image_url;
        public int quantity;
        public DateTime? last_granted_at;
        public List<CollectibleSource> sources;
    }
}
