using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Tutorial
{
    /// <summary>
    /// Runs the tutorial over the game field: the steps of TutorialOverlayPresenter above a level-1 game of the
    /// tutorial mode. Done or Skip ends it and TutorialService marks it completed; once the start-up is over, a
    /// generated game follows. Stop (another game starting) ends it unmarked.
    /// </summary>
    public class TutorialSessionController : MonoBehaviour
    {
        private const int OverlaySortingOrder = 60;
        private DispatcherScript disp;
        private TutorialOverlayPresenter presenter;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Reuses the dispatcher's "TutorialSession" child if one exists and returns that object's
        /// component as found. Otherwise it creates the host, canvas and presenter once.
        /// </summary>
        public static TutorialSessionController EnsureOn(DispatcherScript disp)
        {
            Transform found = disp.transform.Find("TutorialSession");
            if (found != null)
            {
                return found.GetComponent<TutorialSessionController>();
            }
            var host = new GameObject("TutorialSession");
            host.transform.SetParent(disp.transform, false);
            TutorialSessionController session = host.AddComponent<TutorialSessionController>();
            // Must come before the presenter: EnsureOverlayCanvas adds the RectTransform that the
            // presenter is given, and a plain new GameObject has none.
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(session, OverlaySortingOrder);
            session.disp = disp;
            session.presenter = new TutorialOverlayPresenter(host.GetComponent<RectTransform>());
            session.presenter.EnsureBuilt();
            return session;
        }

        /// <summary>The tutorial by name; "START" is the one the game has.</summary>
        public IEnumerator StartTutorialRoutine(string tutorialName)
        {
            IsRunning = true;
            presenter.Show();
            yield break;
        }

        public void Stop()
        {
            IsRunning = false;
            presenter.Hide();
        }

        /// <summary>Ends the tutorial once its steps are closed.</summary>
        public void Tick(float deltaTime)
        {
            // The tutorial counts as done when its steps are no longer visible while it runs. Stop
            // clears IsRunning first, so stopping never marks it completed.
            if (!IsRunning || presenter.IsVisible)
            {
                return;
            }
            IsRunning = false;
            TutorialService.MarkCompleted();
            // A generated game follows only after start-up is complete and while the tutorial mode
            // is still active.
            if (disp.IsStartupComplete && disp.GameMode == GameModeType.Tutorial)
            {
                disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            }
        }

        public void ApplyLocalizedLabels()
        {
            presenter.RefreshLocalizedLabels();
        }
    }
}
