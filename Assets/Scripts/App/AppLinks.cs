using System;

namespace Assets.Scripts.App
{
    /// <summary>Host and path prefix of the shared play links (app links / associated domains).</summary>
    public static class AppLinks
    {
        public static string Host => HostFor(ApplicationSettings.GameWebGlShareBaseUrl);

        public static string PathPrefix => PathPrefixFor(ApplicationSettings.GameWebGlShareBaseUrl);

        public static string AssociatedDomain => "applinks:" + Host;

        /// <summary>
        /// This returns the host only, without scheme or port. A relative or malformed URL throws
        /// UriFormatException.
        /// </summary>
        public static string HostFor(string shareBaseUrl) => new Uri(shareBaseUrl).Host;

        /// <summary>The share path without its last segment.</summary>
        public static string PathPrefixFor(string shareBaseUrl)
        {
            // "/a/b/c" and "/a/b/c/" both give "/a/b". A single segment such as "/a" comes back
            // unchanged, and the root gives "".
            var path = new Uri(shareBaseUrl).AbsolutePath.TrimEnd('/');
            var slash = path.LastIndexOf('/');
            if (slash <= 0)
                return path;
            return path.Substring(0, slash);
        }
    }
}
