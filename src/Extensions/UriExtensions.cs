using System;

namespace Welnodor.WebPortalClient.Extensions;

/// <summary>
/// Extension methods for the <see cref="Uri"/> class
/// </summary>
internal static class UriExtensions
{
    /// <summary>
    /// Gets a version of the URI without its query parameters.
    /// </summary>
    public static String WithoutQueryParameters(this Uri self)
    {
        // Null gives an empty string, not null.
        if (self == null)
        {
            return String.Empty;
        }

        var index = self.AbsoluteUri.IndexOf('?');
        return index > -1 ? self.AbsoluteUri.Substring(0, index) : self.AbsoluteUri;
    }
}
