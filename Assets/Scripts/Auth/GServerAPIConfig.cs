using System;

namespace Assets.Scripts.Auth
{
    /// <summary>Where the game server is: the setting ARCOTET_API_URL, else the server on this machine.</summary>
    public static class GServerAPIConfig
    {
        public const string DefaultBaseUrl = "http://127.0.0.1:8000/api/v1";

        /// <summary>The API root, ending in /api/v1; read on each use.</summary>
        public static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("ARCOTET_API_URL");
                return string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url.Trim().TrimEnd('/');
            }
        }

        public static int TimeoutSeconds => 20;
    }
}
