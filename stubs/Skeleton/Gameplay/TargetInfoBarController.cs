// SKELETON (issue 9): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The bar with the targeting mode, the target chip, the number set and representation, and the level.</summary>
    public class TargetInfoBarController : MonoBehaviour
    {
        public static TargetInfoBarController EnsureOn(DispatcherScript disp)
        {
            return null;
        }

        public static void SetBarVisible(DispatcherScript disp, bool visible)
        {
        }

        public void RefreshMode()
        {
        }
    }
}
