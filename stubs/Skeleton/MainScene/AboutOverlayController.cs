// SKELETON (issue 7): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The About window with the build information.</summary>
    public class AboutOverlayController : MonoBehaviour
    {
        public void EnsureBuilt(Transform parent)
        {
        }

        public void Show()
        {
        }

        public void RefreshLocalizedLabels()
        {
        }
    }
}
