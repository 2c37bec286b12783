using System;
using System.Collections;

namespace Assets.Scripts.Auth
{
    /// <summary>The licence state of this player: tier, validity and features (the body LicenseService reads).</summary>
    public static class LicenseApi
    {
        public static IEnumerator GetState(Action<ApiResult, string> onComplete)
        {
            ApiResult result = null;
            yield return GServerAPIClient.Get(
                "/license/state?" + CompetitionApi.QuerySuffix(),
                r => result = r, CompetitionApi.UseAuth());
            // The body is passed on only for a successful result, otherwise null. The result
            // itself always goes along for its status.
            onComplete?.Invoke(result, result != null && result.Success ? result.Body : null);
        }
    }
}
