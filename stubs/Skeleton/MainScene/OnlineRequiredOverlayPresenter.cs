// SKELETON (issue 7): compiles the callers; real behaviour pending.
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The wall shown while the game server cannot be reached and play needs it.</summary>
    public class OnlineRequiredOverlayPresenter
    {
        public OnlineRequiredOverlayPresenter(RectTransform parent, DispatcherScript disp)
        {
        }

        public void EnsureBuilt()
        {
        }

        public void RefreshLocalizedLabels()
        {
        }

        public IEnumerator RunUntilOnline()
        {
            yield return null;
        }
    }
}
