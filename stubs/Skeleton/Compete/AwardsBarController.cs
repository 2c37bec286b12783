// SKELETON (issue 11): compiles the callers; real behaviour pending.
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth.CollectibleApi;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The bar with the player's coins and collectibles; opens the awards gallery.</summary>
    public class AwardsBarController : MonoBehaviour
    {
        public static IReadOnlyList<CollectibleEntry> CachedEntries
        {
            get { return new List<CollectibleEntry>(); }
        }

        public static AwardsBarController EnsureOn(DispatcherScript disp)
        {
            return null;
        }

        public static void SetBarVisible(DispatcherScript disp, bool visible)
        {
        }

        public static IEnumerator RefreshRoutine(DispatcherScript disp)
        {
            yield break;
        }

        public static void ApplyGrantedAward(string collectibleCode, int quantity)
        {
        }

        public static Sprite LoadCoinSprite(DispatcherScript disp)
        {
            return null;
        }

        public static void HideGallery(DispatcherScript disp)
        {
        }

        public static void SyncListMessage(DispatcherScript disp)
        {
        }

        public static void BeginPlayerChangeRefresh(DispatcherScript disp)
        {
        }

        public void RefreshDisplay()
        {
        }

        public void RefreshTargetChip()
        {
        }
    }
}
