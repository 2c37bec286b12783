using System;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Levels
{
    /// <summary>
    /// The input of this frame: for pointer 0 (the mouse, or the first touch) a click (pressed and released within
    /// GameSettings' click distance and time), a drag (a press that moved further) and its drop; and the key pressed.
    /// </summary>
    public class InputState
    {
        /// <summary>
        /// Built once. When several keys go down in one frame, the first one in enum order wins.
        /// </summary>
        private static readonly KeyCode[] Keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
        private bool pressed;
        private bool dragging;
        private Vector2 pressPosition;
        private float pressTime;

        public bool derClick0;
        public bool derDrag0;
        public bool derDrop0;
        public KeyCode keyDown;

        /// <summary>The dispatcher hands itself over; the state reads Unity's Input only.</summary>
        public InputState(DispatcherScript disp)
        {
        }

        public void Update()
        {
            Vector2 position = Input.mousePosition;
            // Click and drop last for a single frame. Drag stays true for as long as the moved
            // press is held.
            derClick0 = derDrop0 = false;
            if (Input.GetMouseButtonDown(0))
            {
                pressed = true;
                dragging = false;
                pressPosition = position;
                pressTime = Time.unscaledTime;
            }
            // Once the pointer has moved past the click distance, the press stays a drag even if
            // it comes back.
            if (pressed && Vector2.Distance(position, pressPosition) > GameSettings.CLICK_DEFINITION_MAX_PIXELS_DIFF_FOR_CLICK)
            {
                dragging = true;
            }
            if (pressed && Input.GetMouseButtonUp(0))
            {
                pressed = false;
                derDrop0 = dragging;
                // A press held longer than the click time without moving gives neither a click nor
                // a drop.
                derClick0 = !dragging
                    && Time.unscaledTime - pressTime <= GameSettings.CLICK_DEFINITION_MAX_SECONDS_DIFF_FOR_CLICK;
            }
            derDrag0 = pressed && dragging;

            keyDown = KeyCode.None;
            if (Input.anyKeyDown)
            {
                foreach (KeyCode key in Keys)
                {
                    // Codes from Mouse0 up (mouse and joystick buttons) are skipped, so keyDown
                    // only ever holds a keyboard key.
                    if (key != KeyCode.None && key < KeyCode.Mouse0 && Input.GetKeyDown(key))
                    {
                        keyDown = key;
                        break;
                    }
                }
            }
        }
    }
}
