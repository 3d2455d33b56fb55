/*
 * Strips the query part from a URI's absolute text, and returns empty for null.
 */
using System;

namespace Welnodor.WebPortalClient.Extensions
{
    internal static class UriExtensions
    {
        public static string WithoutQueryParameters(this Uri self)
        {
            if (self == null)
            {
                return string.Empty;
            }

            var queryParameterIndex = self.AbsoluteUri.IndexOf('?');
            if (queryParameterIndex <= -1)
            {
                return self.AbsoluteUri;
            }

            // Everything from the first '?' onward is dropped, fragment included.
            return self.AbsoluteUri.Substring(0, queryParameterIndex);
        }
    }
}
