// SKELETON (issue 5): compiles the callers; real behaviour pending.
using System;

namespace Assets.Scripts.Auth.CollectibleApi
{
    /// <summary>The share of a collectible that one tournament granted.</summary>
    public class CollectibleSource
    {
        public int tournament_id;
        public string tournament_name;
        public string prize_name;
        public int quantity;
        public DateTime? last_granted_at;
    }
}
