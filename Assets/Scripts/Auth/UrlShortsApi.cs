/*
 * Creates and resolves short ids that stand for a query string of this app, through the url-shorts
 * endpoints. Create posts the target and reads back short_id, and Get reads the target for an id.
 * Both calls add the app code as a query parameter and send no auth. Blank input is rejected with
 * a failed ApiResult before any request is made, and a reply missing its key field yields a null
 * parsed result.
 */
using System;
using System.Collections;
using Assets.Scripts.App;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Короткие ссылки на query-строку приложения.
    /// </summary>
    public static class UrlShortsApi
    {
        private static string AppQuery() => "app=" + Uri.EscapeDataString(ApplicationSettings.AppCode);

        /// <summary>Создаёт короткую ссылку. target — query-строка, ведущий '?' отбрасывается.</summary>
        public static IEnumerator Create(string targetQuery, Action<ApiResult, CreateResult> onComplete)
        {
            if (string.IsNullOrWhiteSpace(targetQuery))
            {
                onComplete?.Invoke(new ApiResult { Success = false, ErrorDetail = "empty target" }, null);
                yield break;
            }
            // The target is trimmed and a single leading '?' is removed: "?a=1" becomes "a=1", and
            // "??a" becomes "?a".
            string t = targetQuery.Trim();
            if (t.StartsWith("?", StringComparison.Ordinal))
                t = t.Substring(1);

            string body = MyJsonUtil.ToJson(new System.Collections.Generic.Dictionary<string, object>
            {
                { "target", t }
            });
            ApiResult result = null;
            yield return GServerAPIClient.PostJson(
                "/url-shorts?" + AppQuery(), body,
                r => result = r, false);
            CreateResult parsed = null;
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Body))
                parsed = ParseCreate(result.Body);
            onComplete?.Invoke(result, parsed);
        }

        /// <summary>Читает target по id.</summary>
        public static IEnumerator Get(string shortId, Action<ApiResult, FetchResult> onComplete)
        {
            if (string.IsNullOrWhiteSpace(shortId))
            {
                onComplete?.Invoke(new ApiResult { Success = false, ErrorDetail = "empty id" }, null);
                yield break;
            }
            ApiResult result = null;
            yield return GServerAPIClient.Get(
                "/url-shorts/" + Uri.EscapeDataString(shortId.Trim()) + "?" + AppQuery(),
                r => result = r, false);
            FetchResult parsed = null;
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Body))
                parsed = ParseFetch(result.Body);
            onComplete?.Invoke(result, parsed);
        }

        public sealed class CreateResult
        {
            public string short_id;
        }

        public sealed class FetchResult
        {
            public string short_id;
            public string target;
        }

        private static CreateResult ParseCreate(string body)
        {
            var d = MyJsonUtil.FromJson(body);
            if (d == null) return null;
            var r = new CreateResult();
            if (d.TryGetValue("short_id", out var v)) r.short_id = v?.ToString();
            // A reply without a short_id, or with an empty one, counts as unusable and gives null.
            return string.IsNullOrEmpty(r.short_id) ? null : r;
        }

        private static FetchResult ParseFetch(string body)
        {
            var d = MyJsonUtil.FromJson(body);
            if (d == null) return null;
            var r = new FetchResult();
            if (d.TryGetValue("short_id", out var s)) r.short_id = s?.ToString();
            if (d.TryGetValue("target", out var t)) r.target = t?.ToString();
            // The result is accepted once target is present, even if short_id is missing.
            return string.IsNullOrEmpty(r.target) ? null : r;
        }
    }
}
