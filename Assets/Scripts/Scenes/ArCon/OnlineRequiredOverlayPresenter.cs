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
    public class OnlineRequiredOverlayPresenter : StartupOverlayPresenter
    {
        private TextMeshProUGUI bodyLabel;
        private Button retryButton;

        public OnlineRequiredOverlayPresenter(RectTransform parent, DispatcherScript disp)
            : base(parent, disp, "OnlineRequired")
        {
        }

        protected override Selectable BuildContent(RectTransform content, DialogLayoutMetrics metrics)
        {
            bodyLabel = ArConUgUiDialogScaffold.CreateLabel(content, "Body", metrics, alignment: TextAlignmentOptions.Center);
            ArConUgUiStyles.SetWordWrapping(bodyLabel, true);
            // Retry only runs a probe. The wall closes when the condition in RunUntilOnline turns
            // false, not when this button is pressed.
            retryButton = ArConUgUiDialogScaffold.CreateActionButton(
                content, "Retry", GServerConnectivityService.ProbeNow, metrics, inputScope);
            return retryButton;
        }

        public override void RefreshLocalizedLabels()
        {
            titleLabel.text = HexLocalization.Get("online_required.title");
            bodyLabel.text = HexLocalization.Get("online_required.body");
            ArConUgUiDialogScaffold.SetButtonLabel(retryButton, HexLocalization.Get("online_required.retry"));
        }

        /// <summary>
        /// Returns at once when the server is already reachable. Otherwise the wall stays up until
        /// IsOnline turns true; nothing in this method lifts it any other way.
        /// </summary>
        public IEnumerator RunUntilOnline()
        {
            if (!GServerConnectivityService.IsOnline)
            {
                // Monitoring starts before the wall is shown, so the connectivity state that
                // ShowWhile polls keeps updating while the wall is visible.
                disp.StartConnectivityMonitoring();
                yield return ShowWhile(() => !GServerConnectivityService.IsOnline);
            }
        }
    }
}
