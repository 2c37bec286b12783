// SKELETON (issue 7): compiles the callers; real behaviour pending.
using System;
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>The brand curtain over the screen at start-up and at quit: hold, rise, fall.</summary>
    public class BrandCurtainOverlay : MonoBehaviour
    {
        public bool WasStartButtonClicked
        {
            get { return false; }
        }

        public static bool IsWebGlRuntime()
        {
            return false;
        }

        public static bool ShouldWaitForWebGlStartGesture(bool isWebGl, bool audioContextRunning)
        {
            return false;
        }

        public void EnsureBuilt(Transform parent)
        {
        }

        public void ShowCovering()
        {
        }

        public void SetStartGameButtonVisible(bool visible)
        {
        }

        public IEnumerator WaitUntilRoutine(Func<bool> condition)
        {
            yield break;
        }

        public IEnumerator HoldRoutine(float seconds)
        {
            yield break;
        }

        public IEnumerator RiseRoutine(float seconds)
        {
            yield break;
        }

        public IEnumerator FallRoutine(float seconds)
        {
            yield break;
        }

        public IEnumerator HoldAfterFallRoutine(float seconds)
        {
            yield break;
        }
    }
}
