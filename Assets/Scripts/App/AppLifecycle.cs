using UnityEngine;

namespace Assets.Scripts.App
{
    /// <summary>Ends the application where the platform allows it (a no-op in WebGL and on iOS).</summary>
    public static class AppLifecycle
    {
        /// <summary>
        /// Callers keep running after this call wherever quitting is not allowed.
        /// </summary>
        public static void Quit()
        {
            Application.Quit();
        }
    }
}
