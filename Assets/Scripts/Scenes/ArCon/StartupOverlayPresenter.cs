using System;
using System.Collections;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// What the start-up overlays share: a full-screen panel ("&lt;name&gt;Panel") over the start-up overlay root, with
    /// its input scope and a scroll list under a title, shown while the start-up waits on it.
    /// </summary>
    public abstract class StartupOverlayPresenter
    {
        protected readonly DispatcherScript disp;
        protected ArConDialogInputScope inputScope;
        protected TextMeshProUGUI titleLabel;
        private readonly RectTransform parent;
        private readonly string name;
        private RectTransform panel;

        /// <summary>
        /// EnsureBuilt must run before ShowWhile, because panel and inputScope are set only there.
        /// </summary>
        protected StartupOverlayPresenter(RectTransform parent, DispatcherScript disp, string name)
        {
            this.parent = parent;
            this.disp = disp;
            this.name = name;
        }

        public void EnsureBuilt()
        {
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            panel = ArConUgUiDialogScaffold.CreatePanelRoot(parent, name + "Panel");
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            RectTransform content = ArConUgUiDialogScaffold.CreateScrollArea(
                panel, metrics, name + "Scroll", setupInputModule: false, inputScope: inputScope).Content;
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(content, "Title", "", metrics);
            // The rows are built after the title so they sit under it. The control they return
            // becomes the scope's first focus.
            inputScope.SetFirstFocus(BuildContent(content, metrics));
            // The title starts empty; this fills it and the rows before the panel is first shown.
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(false);
        }

        public abstract void RefreshLocalizedLabels();

        /// <summary>Adds the rows under the title; returns the control that takes the first focus.</summary>
        protected abstract Selectable BuildContent(RectTransform content, DialogLayoutMetrics metrics);

        /// <summary>Shows the panel, in the current language, while the condition holds.</summary>
        protected IEnumerator ShowWhile(Func<bool> waiting)
        {
            // The labels are refreshed on every show, so a language chosen after the build
            // applies.
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(true);
            inputScope.Activate();
            // The condition is polled once per frame. If it is already false, the panel is shown
            // and hidden again without a frame passing.
            while (waiting())
            {
                yield return null;
            }
            inputScope.Deactivate();
            panel.gameObject.SetActive(false);
        }
    }
}
