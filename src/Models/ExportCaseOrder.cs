/*
 * A case order that also carries key-value export data.
 */
using System.Collections.Generic;

namespace Welnodor.WebPortalClient.Models
{
    public sealed class ExportCaseOrder : CaseOrder
    {
        public IDictionary<string, string> ExportData { get; set; }
    }
}
