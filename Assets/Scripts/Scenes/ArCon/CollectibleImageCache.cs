/*
 * Hands out a sprite for a prize image synchronously: a cache hit returns the stored sprite,
 * otherwise a placeholder is stored and returned while a coroutine downloads the image. Entries
 * are keyed by code, or by URL when the code is empty. The pending table holds the callbacks
 * waiting on each key, and its presence also marks a download in progress, so repeated requests
 * start no second download. When the download ends, the cache gets the real sprite or loses the
 * placeholder, and every waiting callback is notified once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using UnityEngine;
using UnityEngine.Networking;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Downloads competition prize images and hands them out when ready.
    /// Returns a local placeholder sprite immediately so callers can render
    /// synchronously; notifies the waiting callbacks once the download ends.
    /// </summary>
    public static class CollectibleImageCache
    {
        readonly static Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// A key is present here from the request that starts a download until Notify removes it.
        /// </summary>
        readonly static Dictionary<string, List<Action<Sprite>>> pending = new Dictionary<string, List<Action<Sprite>>>();
        static Sprite fallbackSprite;

        public static Sprite GetSprite(string imageUrl, string code, Action<Sprite> onReady = null)
        {
            var key = string.IsNullOrEmpty(code) ? imageUrl : code;
            if (cache.TryGetValue(key, out var sprite) && sprite != null)
            {
                // During a download the cached sprite is still the placeholder, so the callback is
                // queued to receive the downloaded sprite instead.
                if (onReady != null && pending.TryGetValue(key, out var waiting))
                    waiting.Add(onReady);
                else if (onReady != null)
                    onReady(sprite);

                return sprite;
            }

            var placeholder = Resources.Load<Sprite>("Collectibles/placeholder_award");
            if (placeholder == null)
                placeholder = GetFallbackSprite();

            // The placeholder is cached so calls made during the download return it without
            // another Resources load.
            cache[key] = placeholder;
            var shouldStartDownload = !pending.ContainsKey(key);

            if (onReady != null)
            {
                if (!pending.TryGetValue(key, out var list))
                {
                    list = new List<Action<Sprite>>();
                    pending[key] = list;
                }

                list.Add(onReady);
            }
            else if (shouldStartDownload)
            {
                // An empty list still marks the key as pending, so a second call without a
                // callback starts no second download.
                pending[key] = new List<Action<Sprite>>();
            }

            var url = ResolveImageUrl(imageUrl);
            // The download starts only on the first request for the key, with a resolvable URL and
            // a coroutine host.
            if (shouldStartDownload && !string.IsNullOrEmpty(url) && AuthRuntime.CoroutineHost != null)
            {
                AuthRuntime.CoroutineHost.StartCoroutine(DownloadRoutine(url, key));
            }
            else if (shouldStartDownload)
            {
                // Nothing to download: forget the key, so that a later request with a URL fetches it.
                cache.Remove(key);
                pending.Remove(key);
                // The callback queued above was dropped with the removed list, so it gets the
                // placeholder directly.
                onReady?.Invoke(placeholder);
            }
            else if (onReady != null && !shouldStartDownload && !pending.ContainsKey(key))
            {
                onReady(placeholder);
            }

            return placeholder;
        }

        static string ResolveImageUrl(string imageUrl)
        {
            if (string.IsNullOrEmpty(imageUrl))
                return null;

            if (imageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || imageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return imageUrl;

            var root = GServerAPIConfig.BaseUrl.TrimEnd('/');
            const string apiSuffix = "/api/v1";
            var host = root.EndsWith(apiSuffix, StringComparison.OrdinalIgnoreCase)
                ? root.Substring(0, root.Length - apiSuffix.Length)
                : root;

            if (!imageUrl.StartsWith("/"))
                imageUrl = "/" + imageUrl;

            return $"{host.TrimEnd('/')}{imageUrl}";
        }

        static Sprite GetFallbackSprite()
        {
            if (fallbackSprite != null)
                return fallbackSprite;

            // Built once and reused: a 64×64 blue square with a two-pixel dark border.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            var blue = new Color(0.25f, 0.45f, 0.85f, 1f);
            var dark = new Color(0.12f, 0.22f, 0.45f, 1f);
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var isBorder = x < 2 || y < 2 || x >= 62 || y >= 62;
                    texture.SetPixel(x, y, isBorder ? dark : blue);
                }
            }
            texture.Apply();

            fallbackSprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            fallbackSprite.hideFlags = HideFlags.HideAndDontSave;
            return fallbackSprite;
        }

        static IEnumerator DownloadRoutine(string imageUrl, string key)
        {
            using var request = UnityWebRequestTexture.GetTexture(imageUrl);
            request.timeout = GServerAPIConfig.TimeoutSeconds;

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                // The placeholder leaves the cache, so that a later request downloads again.
                Notify(key, cache.Remove(key, out var fallback) ? fallback : GetFallbackSprite());
                yield break;
            }

            var texture = DownloadHandlerTexture.GetContent(request);
            if (texture == null)
            {
                cache.Remove(key);
                Notify(key, GetFallbackSprite());
                yield break;
            }

            var sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            // Replaces the placeholder, so later calls get the downloaded sprite straight from the
            // cache.
            cache[key] = sprite;
            Notify(key, sprite);
        }

        static void Notify(string key, Sprite sprite)
        {
            if (!pending.TryGetValue(key, out var callbacks))
                return;

            // The key is removed before the callbacks run, so a callback that calls GetSprite
            // again sees the finished entry and is answered at once.
            pending.Remove(key);
            foreach (var callback in callbacks)
            {
                // Each callback's exception is ignored so the remaining callbacks still run.
                try { callback?.Invoke(sprite); }
                catch { /* ignore */ }
            }
        }
    }
}
