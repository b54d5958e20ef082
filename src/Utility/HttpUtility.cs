/*
 * IsWebLocation accepts only absolute http or https URIs, so null, relative paths or file: give
 * false; UrlEncode percent-escapes via Uri.EscapeDataString, treating null as empty.
 */
using System;

namespace Updater.Utility
{
    public static class HttpUtility
    {
        public static bool IsWebLocation(string location)
        {
            Uri uri;
            return !string.IsNullOrEmpty(location)
                && Uri.TryCreate(location, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static string UrlEncode(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }
    }
}
