// Stand-in for Unity: Input holds what the host pressed. A key or a tap queued by the host goes down at the start
// of the next frame and up at the start of the frame after; a press queued by the host stays held until its release.
// There are no touches and no scroll wheel: the pointer is the mouse.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Minus = 45,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, S = 115, T = 116,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        RightShift = 303,
        LeftShift = 304,
        Mouse0 = 323
    }

    public enum TouchPhase
    {
        Ended = 3,
        Canceled = 4
    }

    public struct Touch
    {
        public Vector2 position { get; }
        public Vector2 deltaPosition { get; }
        public TouchPhase phase { get; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static HashSet<KeyCode> queued = new HashSet<KeyCode>();
        private static bool pointerHeld;

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => default;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool anyKeyDown => down.Count > 0;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        /// <summary>The host presses a key: down next frame, up the frame after.</summary>
        public static void QueueKey(KeyCode key) => queued.Add(key);

        /// <summary>The host taps the screen (pixels, origin bottom-left): the pointer moves there now, button 0 goes
        /// down next frame and up the frame after.</summary>
        public static void QueueTap(Vector2 screenPosition)
        {
            mousePosition = screenPosition;
            queued.Add(KeyCode.Mouse0);
        }

        /// <summary>The host presses button 0 at a position (down next frame) and holds it until QueueRelease.</summary>
        public static void QueuePress(Vector2 screenPosition)
        {
            QueueTap(screenPosition);
            pointerHeld = true;
        }

        /// <summary>The host lets a held press go at a position: button 0 comes up next frame.</summary>
        public static void QueueRelease(Vector2 screenPosition)
        {
            mousePosition = screenPosition;
            pointerHeld = false;
        }

        internal static void BeginFrame()
        {
            // Whatever was held comes up now, but for a held press; what the host queued goes down.
            up = new HashSet<KeyCode>(Held);
            if (pointerHeld)
            {
                up.Remove(KeyCode.Mouse0);
            }
            Held.ExceptWith(up);
            down = queued;
            queued = new HashSet<KeyCode>();
            Held.UnionWith(down);
        }
    }
}
