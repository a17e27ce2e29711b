using System;
using System.Text;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Url
{
    /// <summary>
    /// Turns what a user types as controller address into the URL the client uses, and back.
    /// An address may carry a URL config as its path: base64url of the JSON UrlConfigContract,
    /// e.g. "ctrl.example.com/eyJzcGEiOnsi...".
    /// </summary>
    public static class UrlFormatter
    {
        private const string DefaultScheme = "https";
        private const int SpaPartLength = 4;

        public static Uri NormalizedControllerUrl(string url)
        {
            return NormalizedControllerUrl(url, out _);
        }

        /// <summary>
        /// Gives scheme://host[:port]/ of the address, https when no scheme was typed, or null when
        /// the address is not a valid http(s) URL. The path, if any, is returned as urlConfig.
        /// </summary>
        public static Uri NormalizedControllerUrl(string url, out string urlConfig)
        {
            urlConfig = null;
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var text = url.Trim();
            if (!text.Contains("://"))
            {
                text = $"{DefaultScheme}://{text}";
            }

            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                string.IsNullOrEmpty(uri.Host))
            {
                return null;
            }

            urlConfig = GetUrlConfig(uri);
            return new UriBuilder(uri.Scheme, uri.Host, uri.Port).Uri;
        }

        /// <summary>
        /// The address as a user would type it: no "https://", no trailing slash. Null stays null.
        /// </summary>
        public static string UserifyControllerUrl(Uri url)
        {
            if (url == null)
            {
                return null;
            }

            var text = url.IsDefaultPort ? url.Host : $"{url.Host}:{url.Port}";
            var path = url.AbsolutePath.Trim('/');
            if (path.Length > 0)
            {
                text += "/" + path;
            }

            return url.Scheme == DefaultScheme ? text : $"{url.Scheme}://{text}";
        }

        public static string UserifyControllerUrl(string url)
        {
            if (url == null)
            {
                return null;
            }

            var text = url.Trim();
            var prefix = DefaultScheme + "://";
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(prefix.Length);
            }

            return text.TrimEnd('/');
        }

        /// <summary>
        /// The URL config carried in the path of the address, or null when there is none.
        /// </summary>
        public static string GetUrlConfig(Uri controllerUrl)
        {
            var path = controllerUrl?.AbsolutePath.Trim('/');
            return string.IsNullOrEmpty(path) ? null : Uri.UnescapeDataString(path);
        }

        /// <summary>
        /// Reads a URL config (base64url or base64 of JSON). Gives null when it cannot be read.
        /// </summary>
        public static UrlConfigContract ParseUrlConfig(string urlConfig)
        {
            if (string.IsNullOrEmpty(urlConfig))
            {
                return null;
            }

            try
            {
                var base64 = urlConfig.Trim().Replace('-', '+').Replace('_', '/');
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                return Serializer.ToObject<UrlConfigContract>(json);
            }
            catch (FormatException e)
            {
                Log.Warn($"Invalid URL config. {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The first characters of a SPA key, shown in place of the whole key.
        /// </summary>
        public static string GetLeftSpaPart(string spaKey)
        {
            if (string.IsNullOrEmpty(spaKey))
            {
                return string.Empty;
            }

            return spaKey.Length <= SpaPartLength ? spaKey : spaKey.Substring(0, SpaPartLength);
        }
    }
}
