using System.Collections;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The wall shown while play needs the game server and it cannot be reached. The connectivity probe keeps
    /// running; the wall lifts by itself as soon as the server answers. Retry probes at once.
    /// </summary>
    public class OnlineRequiredOverlayPresenter
    {
        private readonly RectTransform parent;
        private readonly DispatcherScript disp;
        private RectTransform panel;
        private ArConDialogInputScope inputScope;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI bodyLabel;
        private Button retryButton;

        public OnlineRequiredOverlayPresenter(RectTransform parent, DispatcherScript disp)
        {
            this.parent = parent;
            this.disp = disp;
        }

        public void EnsureBuilt()
        {
            if (panel != null)
            {
                return;
            }
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            panel = ArConUgUiDialogScaffold.CreatePanelRoot(parent, "OnlineRequiredPanel");
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            RectTransform content = ArConUgUiDialogScaffold.CreateScrollArea(
                panel, metrics, "OnlineRequiredScroll", setupInputModule: false, inputScope: inputScope).Content;
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(content, "Title", "", metrics);
            bodyLabel = ArConUgUiDialogScaffold.CreateLabel(content, "Body", metrics, alignment: TextAlignmentOptions.Center);
            ArConUgUiStyles.SetWordWrapping(bodyLabel, true);
            retryButton = ArConUgUiDialogScaffold.CreateActionButton(
                content, "Retry", GServerConnectivityService.ProbeNow, metrics, inputScope);
            inputScope.SetFirstFocus(retryButton);
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(false);
        }

        public void RefreshLocalizedLabels()
        {
            if (panel == null)
            {
                return;
            }
            titleLabel.text = HexLocalization.Get("online_required.title");
            bodyLabel.text = HexLocalization.Get("online_required.body");
            ArConUgUiDialogScaffold.SetButtonLabel(retryButton, HexLocalization.Get("online_required.retry"));
        }

        public IEnumerator RunUntilOnline()
        {
            if (GServerConnectivityService.IsOnline)
            {
                yield break;
            }
            EnsureBuilt();
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(true);
            inputScope.Activate();
            disp.StartConnectivityMonitoring();
            while (!GServerConnectivityService.IsOnline)
            {
                yield return null;
            }
            inputScope.Deactivate();
            panel.gameObject.SetActive(false);
        }
    }
}
