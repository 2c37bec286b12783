// SKELETON (issue 5): compiles the callers; real behaviour pending.
using System;
using System.Collections;

namespace Assets.Scripts.Auth
{
    /// <summary>Every request of the game to the game server; with authenticate, the access token goes along.</summary>
    public static class GServerAPIClient
    {
        public static IEnumerator Get(string path, Action<ApiResult> onComplete, bool authenticate = true)
        {
            yield break;
        }

        public static IEnumerator PostJson(string path, string json, Action<ApiResult> onComplete, bool authenticate = true)
        {
            yield break;
        }

        public static IEnumerator PutJson(string path, string json, Action<ApiResult> onComplete, bool authenticate = true)
        {
            yield break;
        }

        public static IEnumerator PatchJson(string path, string json, Action<ApiResult> onComplete, bool authenticate = true)
        {
            yield break;
        }

        public static IEnumerator Delete(string path, Action<ApiResult> onComplete, bool authenticate = true)
        {
            yield break;
        }

        public static bool IsSessionTakenOver(ApiResult result)
        {
            return false;
        }
    }
}
