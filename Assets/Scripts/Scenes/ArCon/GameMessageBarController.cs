/*
 * Puts a one-line text bar under the upper menu and keeps its text in step with the running game.
 * EnsureOn finds the bar among the upper menu's children, or builds it once through CreateBar and
 * CreateLabel, so later calls reach the same instance. The bar shows the competition status while
 * one is set, otherwise the current game's message. CreateBar and CreateLabel are open to other
 * bars in the assembly, which then share this canvas, band layout, fill and font cap.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The bar under the target-info bar with the game's message, or the competition status while one runs.</summary>
    public class GameMessageBarController : MonoBehaviour
    {
        /// <summary>
        /// Sorting order of the overlay canvas of every bar CreateBar builds.
        /// </summary>
        private const int BarSortingOrder = 30;
        private DispatcherScript disp;
        private TextMeshProUGUI label;
        private string competitionStatus;

        /// <summary>The bar under the upper menu, built on first use; null before the upper menu exists.</summary>
        public static GameMessageBarController EnsureOn(DispatcherScript disp)
        {
            GameObject host = disp != null ? disp.UpperMenuControllerGO : null;
            if (host == null)
            {
                return null;
            }
            // Inactive children are searched too, so a bar hidden by SetBarVisible is found again
            // and no second one is built.
            GameMessageBarController bar = host.GetComponentInChildren<GameMessageBarController>(true);
            if (bar == null)
            {
                bar = CreateBar<GameMessageBarController>(disp, "GameMessageBar",
                    GameSettings.GameMessageBarFromYPercent, GameSettings.GameMessageBarToYPercent);
                bar.disp = disp;
                // Child 0 is the "Bar" rect that CreateBar adds, so the label fills the coloured
                // band.
                bar.label = CreateLabel(bar.transform.GetChild(0), "Message");
            }
            return bar;
        }

        public static void SetBarVisible(DispatcherScript disp, bool visible)
        {
            // Does nothing before the upper menu exists, because EnsureOn then returns null.
            EnsureOn(disp)?.gameObject.SetActive(visible);
        }

        public void RefreshFromGame()
        {
            string message = disp.GameControllerSCR?.MyGameLogic?.CurrentGame?.msg;
            // A non-empty status wins over the message; an empty status counts as none, and a
            // missing game or message leaves the bar blank.
            label.text = !string.IsNullOrEmpty(competitionStatus) ? competitionStatus : message ?? "";
        }

        /// <summary>The competition's status line, shown instead of the message; null when the competition ends.</summary>
        public void SetCompetitionStatus(string status)
        {
            competitionStatus = status;
            RefreshFromGame();
        }

        /// <summary>A bar across the virtual screen between two heights (percent from the bottom), on its own canvas
        /// under the upper menu; its child "Bar" holds the contents.</summary>
        internal static T CreateBar<T>(DispatcherScript disp, string name, float fromYPercent, float toYPercent) where T : MonoBehaviour
        {
            var barObject = new GameObject(name);
            barObject.transform.SetParent(disp.UpperMenuControllerGO.transform, false);
            T bar = barObject.AddComponent<T>();
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(bar, BarSortingOrder);
            var rt = new GameObject("Bar", typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(barObject.transform, false);
            // Percent becomes an anchor fraction: a band from 85 to 90 percent gives anchors 0.85
            // and 0.90 of the height, and the zero offsets below make the rect match the anchors
            // exactly.
            rt.anchorMin = new Vector2(0f, fromYPercent / 100f);
            rt.anchorMax = new Vector2(1f, toYPercent / 100f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            VirtualScreenUiLayout.ApplyHorizontalBounds(rt, 0f, 1f, disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);
            ArConUgUiStyles.ApplySolidFill(rt.gameObject.AddComponent<Image>(), ArConUiTheme.PanelBackgroundSemiTransparent);
            return bar;
        }

        internal static TextMeshProUGUI CreateLabel(Transform parent, string name)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            TextMeshProUGUI text = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // Starting size and auto-size ceiling are the same scaled cap, so long text only
            // shrinks to fit the bar.
            text.fontSizeMax = text.fontSize = GameMessageBarTextFit.ScaledFontSizeMax();
            text.enableAutoSizing = true;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            ArConUgUiStyles.ApplyBodyLabel(text);
            return text;
        }
    }
}
