// Stand-in for Unity: Input holds what the host pressed. A key or a tap queued by the host goes down at the start
// of the next frame and up at the start of the frame after; a press queued by the host stays held until its release.
// There are no touches: the pointer is the mouse.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Minus = 45,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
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
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static HashSet<KeyCode> queued = new HashSet<KeyCode>();
        private static bool pointerHeld;

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => default;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool anyKeyDown => down.Count > 0;
        public static bool anyKey => Held.Count > 0;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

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

        internal static void EndFrame()
        {
            mouseScrollDelta = Vector2.zero;
        }
    }
}
