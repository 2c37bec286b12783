// SKELETON (issue 7): compiles the callers; real behaviour pending.
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The first-run language picker (en, de, it, ru, fr, es).</summary>
    public class LanguageSelectionOverlayPresenter
    {
        public LanguageSelectionOverlayPresenter(RectTransform parent, DispatcherScript disp)
        {
        }

        public void EnsureBuilt()
        {
        }

        public void RefreshLocalizedLabels()
        {
        }

        public IEnumerator RunUntilSelected()
        {
            yield break;
        }
    }
}
