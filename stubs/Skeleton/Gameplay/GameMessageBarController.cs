// SKELETON (issue 9): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The bar under the upper menu with the game's message or the competition status.</summary>
    public class GameMessageBarController : MonoBehaviour
    {
        public static GameMessageBarController EnsureOn(DispatcherScript disp)
        {
            return null;
        }

        public static void SetBarVisible(DispatcherScript disp, bool visible)
        {
        }

        public void RefreshFromGame()
        {
        }

        public void SetCompetitionStatus(string status)
        {
        }
    }
}
