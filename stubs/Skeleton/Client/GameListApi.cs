// SKELETON (issue 5): compiles the callers; real behaviour pending.
using System;
using System.Collections;
using Assets.Scripts.Scenes.ArCon;

namespace Assets.Scripts.Auth
{
    /// <summary>Game lists hosted on the server (the ?gl= links).</summary>
    public static class GameListApi
    {
        public static IEnumerator Get(string id, Action<ApiResult, FetchResult> onComplete)
        {
            yield break;
        }

        public sealed class FetchResult
        {
            public GameList list;
        }
    }
}
