// SKELETON (issue 9): compiles the callers; real behaviour pending.
using Assets.Scripts.Conf;
using Assets.Scripts.GameObjects;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Plays a game: starts the game the dispatcher hands over or generates one, builds the fields, applies the input.</summary>
    public class GameControllerScript : MonoBehaviour
    {
        public GameSettings gamset;

        public DispatcherScript Disp { get; private set; }
        public GameLogic MyGameLogic { get; private set; }
        public FieldSessionMode CurrentFieldSessionMode { get; private set; }

        public void Init(DispatcherScript disp)
        {
        }

        public void ProcessEvent()
        {
        }

        public void TickPlayFieldGestures()
        {
        }

        public void TickChangingAutoConfirm()
        {
        }

        public void RefreshChoiceFieldLabels()
        {
        }

        public void RefreshChoiceFieldFromSettings()
        {
        }

        public void RefreshPlayFieldFromSettings()
        {
        }
    }
}
