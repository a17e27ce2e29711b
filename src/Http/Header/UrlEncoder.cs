/*
 * Percent-escapes a string for use in a URI through Uri.EscapeUriString.
 */
using System;

namespace Shared.Http.Header
{
    public static class UrlEncoder
    {
        public static string Encode(string s)
        {
            return Uri.EscapeUriString(s);
        }
    }
}
