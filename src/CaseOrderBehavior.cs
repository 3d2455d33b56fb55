/*
 * Flags for when a case order is requested or mandatory. Each Mandatory value includes its Request
 * bit, so MandatoryOnOpen is 3, MandatoryOnExport is 12 and All is 15.
 */
using System;

namespace Welnodor.WebPortalClient
{
    [Flags]
    public enum CaseOrderBehavior
    {
        None = 0,
        RequestOnOpen = 1,
        MandatoryOnOpen = RequestOnOpen | 2,
        RequestOnExport = 4,
        MandatoryOnExport = RequestOnExport | 8,
        All = RequestOnOpen | MandatoryOnOpen | RequestOnExport | MandatoryOnExport
    }
}
