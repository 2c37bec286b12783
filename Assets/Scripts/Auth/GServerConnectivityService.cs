using System;
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Is the game server reachable? Probes GET /health every few seconds on a host behaviour and
    /// reports each change (the first answer too) through OnlineStateChanged.
    /// </summary>
    public static class GServerConnectivityService
    {
        private const float ProbePeriodSeconds = 5f;

        private static MonoBehaviour host;
        private static Coroutine monitor;
        private static bool known;

        public static bool IsOnline { get; private set; }

        public static event Action<bool> OnlineStateChanged;

        /// <summary>Starts the periodic probe on the host; a second call for the same live host does nothing.</summary>
        public static void StartMonitoring(MonoBehaviour newHost)
        {
            // The same host with a running loop returns early, so repeated calls never stack a
            // second probe loop.
            if (host != null && host == newHost && monitor != null)
                return;
            // This stops the loop on any earlier host before switching, so only one loop ever
            // runs.
            StopMonitoring();
            host = newHost;
            monitor = host.StartCoroutine(MonitorRoutine());
        }

        public static void StopMonitoring()
        {
            if (host != null && monitor != null)
                host.StopCoroutine(monitor);
            host = null;
            monitor = null;
        }

        /// <summary>Probes once now, besides the periodic probe.</summary>
        public static void ProbeNow()
        {
            // With no monitoring host, the probe borrows AuthRuntime.CoroutineHost. If neither
            // exists, no probe runs and nothing is reported.
            MonoBehaviour runner = host != null ? host : AuthRuntime.CoroutineHost;
            if (runner != null)
                runner.StartCoroutine(ProbeRoutine());
        }

        private static IEnumerator MonitorRoutine()
        {
            while (true)
            {
                yield return ProbeRoutine();
                yield return new WaitForSeconds(ProbePeriodSeconds);
            }
        }

        private static IEnumerator ProbeRoutine()
        {
            ApiResult result = null;
            yield return GServerAPIClient.Get("/health", r => result = r, false);
            // A null result, where the callback never ran, counts as offline, the same as a failed
            // request.
            bool online = result != null && result.Success;
            // Because of known, the first probe always raises the event, even when it finds the
            // server offline and IsOnline is already false.
            if (known && online == IsOnline)
                yield break;
            known = true;
            IsOnline = online;
            OnlineStateChanged?.Invoke(online);
        }
    }
}
