/*
 * Fetches a server-hosted game list by id without authentication and parses it with
 * GameList.TryParse; on any failure the callback still gets the ApiResult, with a null
 * FetchResult.
 */
using System;
using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Scenes.ArCon;

namespace Assets.Scripts.Auth
{
    /// <summary>Game lists hosted on the server: the list a ?gl= link names.</summary>
    public static class GameListApi
    {
        public sealed class FetchResult
        {
            public GameList list;
        }

        public static IEnumerator Get(string listId, Action<ApiResult, FetchResult> onComplete)
        {
            ApiResult result = null;
            // A null id is sent as an empty path segment, giving /game-lists/?app=...
            yield return GServerAPIClient.Get(
                "/game-lists/" + Uri.EscapeDataString(listId ?? "") + "?app=" + Uri.EscapeDataString(ApplicationSettings.AppCode),
                r => result = r, false);
            FetchResult parsed = null;
            if (result != null && result.Success && GameList.TryParse(result.Body, out var list, out _))
                parsed = new FetchResult { list = list };
            onComplete?.Invoke(result, parsed);
        }
    }
}
