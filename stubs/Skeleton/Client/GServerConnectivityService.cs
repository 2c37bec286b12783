// SKELETON (issue 5): compiles the callers; real behaviour pending.
using System;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>Whether the game server can be reached, probed while monitoring runs.</summary>
    public static class GServerConnectivityService
    {
        public static event Action<bool> OnlineStateChanged
        {
            add { }
            remove { }
        }

        public static bool IsOnline
        {
            get { return false; }
        }

        public static void StartMonitoring(MonoBehaviour host)
        {
        }

        public static void StopMonitoring()
        {
        }

        public static void ProbeNow()
        {
        }
    }
}
