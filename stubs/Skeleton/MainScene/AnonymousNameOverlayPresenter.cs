// SKELETON (issue 7): compiles the callers; real behaviour pending.
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Asks a player without an account for a short name and registers the anonymous player.</summary>
    public class AnonymousNameOverlayPresenter
    {
        public AnonymousNameOverlayPresenter(RectTransform parent, DispatcherScript disp, StartupFlowController flow)
        {
        }

        public void EnsureBuilt()
        {
        }

        public void RefreshLocalizedLabels()
        {
        }

        public IEnumerator RunUntilRegistered()
        {
            yield return null;
        }
    }
}
