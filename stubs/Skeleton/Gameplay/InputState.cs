// SKELETON (issue 9): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Levels
{
    /// <summary>The pointer and key input of this frame: click, drag or drop of pointer 0, and the key pressed.</summary>
    public class InputState
    {
        public bool derClick0;
        public bool derDrag0;
        public bool derDrop0;
        public KeyCode keyDown;

        public InputState(DispatcherScript disp)
        {
        }

        public void Update()
        {
        }
    }
}
