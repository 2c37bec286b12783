using System;
using System.Collections;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Placeholder until the server client (issue 5) lands and replaces this file: it asks no server and ends as a
    /// network failure (status 0), so LicenseService keeps its cached or compiled state.
    /// </summary>
    public static class LicenseApi
    {
        public static IEnumerator GetState(Action<ApiResult, string> onComplete)
        {
            onComplete?.Invoke(new ApiResult { Success = false, StatusCode = 0 }, null);
            yield break;
        }
    }
}
