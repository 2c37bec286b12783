// Stand-in for Unity: the player loop and Time. The host (player/ or a test) runs frames; game time is simulated
// (a fixed step per frame), but while a web request is out each frame also waits its step in real time, so game-time
// timeouts cannot fire before a real local answer could arrive.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public const float FrameStep = 1f / 30f;

        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> PendingDestroys = new List<Object>();

        /// <summary>Set by Application.Quit: the host stops running frames.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Sends a pointer click to an object (see UiPlayerHooks); true if a handler took it. The second
        /// argument is the part after '#' in the player's "click path#part" (a link or an option), or null.</summary>
        public static readonly Func<GameObject, string, bool> ClickHandler = EventSystems.UiPlayerHooks.Click;

        /// <summary>Types text into an object's input field, dropdown or slider (see UiPlayerHooks); true if it took it.</summary>
        public static readonly Func<GameObject, string, bool> TypeHandler = EventSystems.UiPlayerHooks.Type;

        public static void RunFrame()
        {
            if (Networking.UnityWebRequest.InFlight > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(FrameStep));
            }
            Time.Advance(FrameStep);
            Input.BeginFrame();
            Networking.UnityWebRequest.PollAll();
            UI.UiLayout.UpdateAll();

            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour b in live)
            {
                if (!b.Started && b.EnabledNotified)
                {
                    b.RunStart();
                }
            }
            foreach (MonoBehaviour b in live)
            {
                if (b.Started && b.EnabledNotified)
                {
                    b.SendMessage("Update");
                }
            }
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (!c.Owner.IsDestroyed && c.Owner.gameObject.activeInHierarchy)
                {
                    c.Step();
                }
            }
            Coroutines.RemoveAll(c => c.Finished);
            foreach (MonoBehaviour b in live)
            {
                if (b.Started && b.EnabledNotified)
                {
                    b.SendMessage("LateUpdate");
                }
            }
            RunDestroys();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !QuitRequested; i++)
            {
                RunFrame();
            }
        }

        /// <summary>Runs frames for the given game time, or until the application quits.</summary>
        public static void RunFor(float gameSeconds)
        {
            float end = Time.time + gameSeconds - FrameStep / 2f;
            while (Time.time < end && !QuitRequested)
            {
                RunFrame();
            }
        }

        /// <summary>Runs frames until the condition holds (true) or the game time is spent or the application quits (false).</summary>
        public static bool RunUntil(Func<bool> condition, float maxGameSeconds)
        {
            float end = Time.time + maxGameSeconds;
            while (!condition())
            {
                if (Time.time >= end || QuitRequested)
                {
                    return condition();
                }
                RunFrame();
            }
            return true;
        }

        /// <summary>The host window gains or loses focus: OnApplicationFocus and OnApplicationPause to every behaviour.</summary>
        public static void SetFocus(bool focused)
        {
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (focused)
                {
                    b.SendMessage("OnApplicationPause", false);
                    b.SendMessage("OnApplicationFocus", true);
                }
                else
                {
                    b.SendMessage("OnApplicationFocus", false);
                    b.SendMessage("OnApplicationPause", true);
                }
            }
        }

        internal static void RequestQuit()
        {
            if (QuitRequested)
            {
                return;
            }
            QuitRequested = true;
            PlayerPrefs.SaveOnQuit();
        }

        internal static void ScheduleDestroy(Object target) => PendingDestroys.Add(target);

        private static void RunDestroys()
        {
            foreach (Object target in PendingDestroys.ToArray())
            {
                PendingDestroys.Remove(target);
                Object.DestroyImmediate(target);
            }
        }

        /// <summary>Every enabled behaviour on an active object, in hierarchy order.</summary>
        private static List<MonoBehaviour> LiveBehaviours()
        {
            var live = new List<MonoBehaviour>();
            foreach (GameObject root in SceneRoots.Snapshot())
            {
                foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>())
                {
                    if (b.EnabledNotified)
                    {
                        live.Add(b);
                    }
                }
            }
            return live;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        private static double elapsed;

        internal static void Advance(float step)
        {
            frameCount++;
            elapsed += step;
            deltaTime = unscaledDeltaTime = step;
            time = unscaledTime = realtimeSinceStartup = (float)elapsed;
        }
    }
}
