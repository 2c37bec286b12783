// SKELETON (issue 9): compiles the callers; real behaviour pending.
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Tutorial
{
    /// <summary>Runs a tutorial by name on the game field, step by step.</summary>
    public class TutorialSessionController : MonoBehaviour
    {
        public bool IsRunning
        {
            get { return false; }
        }

        public static TutorialSessionController EnsureOn(DispatcherScript disp)
        {
            return null;
        }

        public IEnumerator StartTutorialRoutine(string tutorialName)
        {
            yield break;
        }

        public void Stop()
        {
        }

        public void Tick(float deltaTime)
        {
        }

        public void ApplyLocalizedLabels()
        {
        }
    }
}
