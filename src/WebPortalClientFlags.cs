/*
 * Combinable bit flags; for example, 0x03 sets both options.
 */
using System;

namespace Welnodor.WebPortalClient
{
    [Flags]
    public enum WebPortalClientFlags
    {
        None = 0x00,
        LogWebPortalUrls = 0x01,
        TraceSensitiveData = 0x02
    }
}
