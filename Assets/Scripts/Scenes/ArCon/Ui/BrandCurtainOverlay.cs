using System;
using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>
    /// The brand curtain: a full-screen cover with the game's name, on its own canvas above every other. At start-up
    /// it holds while the game loads, then rises off the top of the screen; at quit it falls back down and holds.
    /// Where the browser keeps audio suspended (WebGL) it shows a Start button and waits for that gesture.
    /// </summary>
    public class BrandCurtainOverlay : MonoBehaviour
    {
        /// <summary>
        /// Sorting order 400 keeps the curtain above the upper bar (50) and the full-screen menus
        /// (100).
        /// </summary>
        const int SortingOrder = 400;

        RectTransform curtainRt;
        Button startButton;

        public bool WasStartButtonClicked { get; private set; }

        public static bool IsWebGlRuntime()
        {
            return Application.platform == RuntimePlatform.WebGLPlayer;
        }

        /// <summary>
        /// Only WebGL with a suspended audio context waits for the Start gesture; other platforms
        /// never do.
        /// </summary>
        public static bool ShouldWaitForWebGlStartGesture(bool isWebGl, bool audioContextRunning)
        {
            return isWebGl && !audioContextRunning;
        }

        public void EnsureBuilt(Transform parent)
        {
            transform.SetParent(parent, false);
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, SortingOrder);
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            curtainRt = ArConUgUiDialogScaffold.CreatePanelRoot(transform, "Curtain");

            TMPro.TextMeshProUGUI brand = ArConUgUiDialogScaffold.CreateTitle(
                curtainRt, "Brand", ApplicationSettings.GameDisplayName, metrics);
            Place(brand.rectTransform, 0.45f, 0.55f);

            startButton = ArConUgUiDialogScaffold.CreateActionButton(
                curtainRt, "StartGame", "", () => WasStartButtonClicked = true, metrics, null);
            Place((RectTransform)startButton.transform, 0.3f, 0.36f);
            // The button stays hidden until SetStartGameButtonVisible, which also sets its
            // localized label.
            startButton.gameObject.SetActive(false);
        }

        public void ShowCovering()
        {
            SetRaised(0f);
        }

        public void SetStartGameButtonVisible(bool visible)
        {
            // Clears the flag so a click from an earlier showing cannot satisfy a new wait.
            WasStartButtonClicked = false;
            ArConUgUiDialogScaffold.SetButtonLabel(startButton, HexLocalization.Get("startup.start"));
            startButton.gameObject.SetActive(visible);
        }

        public IEnumerator WaitUntilRoutine(Func<bool> condition)
        {
            while (!condition())
            {
                yield return null;
            }
        }

        public IEnumerator HoldRoutine(float seconds)
        {
            ShowCovering();
            yield return new WaitForSecondsRealtime(seconds);
        }

        /// <summary>Slides the curtain up off the screen, then hides it.</summary>
        public IEnumerator RiseRoutine(float seconds)
        {
            yield return SlideRoutine(0f, 1f, seconds);
            // Hidden once fully raised; the next SetRaised call makes it active again.
            curtainRt.gameObject.SetActive(false);
        }

        /// <summary>Slides the curtain down from above until it covers the screen.</summary>
        public IEnumerator FallRoutine(float seconds)
        {
            yield return SlideRoutine(1f, 0f, seconds);
        }

        public IEnumerator HoldAfterFallRoutine(float seconds)
        {
            // HoldRoutine covers at 0 first, so a fall cut short still ends fully covering.
            return HoldRoutine(seconds);
        }

        IEnumerator SlideRoutine(float from, float to, float seconds)
        {
            // Unscaled time keeps the slide running while Time.timeScale is 0. With seconds of 0
            // or less the body never runs and the curtain jumps straight to the target.
            for (float elapsed = 0f; elapsed < seconds; elapsed += Time.unscaledDeltaTime)
            {
                SetRaised(Mathf.Lerp(from, to, elapsed / seconds));
                yield return null;
            }
            // The loop stops before elapsed reaches seconds, so this snaps to the exact end
            // position.
            SetRaised(to);
        }

        /// <summary>0 = covering the screen, 1 = just above its top edge.</summary>
        void SetRaised(float fraction)
        {
            curtainRt.gameObject.SetActive(true);
            // Both anchors move together, so the rect stays one screen tall and only shifts. At
            // 0.5 the anchors span y 0.5 to 1.5, and the lower half of the screen is uncovered.
            curtainRt.anchorMin = new Vector2(0f, fraction);
            curtainRt.anchorMax = new Vector2(1f, 1f + fraction);
        }

        static void Place(RectTransform rt, float yMin, float yMax)
        {
            // The band spans 10% to 90% of the width; zero offsets make the rect exactly the
            // anchor band.
            rt.anchorMin = new Vector2(0.1f, yMin);
            rt.anchorMax = new Vector2(0.9f, yMax);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
