/*
 * Holds the outcome for one case order: its order, case and correlation ids, approval with any
 * reject reason, and the server processing time.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public sealed class CaseOrderResult
    {
        public string OrderId { get; set; }
        public string CaseId { get; set; }
        public string CorrelationId { get; set; }
        public bool IsApproved { get; set; }
        public string RejectReason { get; set; }
        public DateTimeOffset ServerProcessingTime { get; set; }
    }
}
