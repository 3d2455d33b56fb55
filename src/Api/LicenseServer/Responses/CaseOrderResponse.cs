/*
 * Reply to a case order check. It names the order and case, echoes the correlation id, and carries
 * approval with any reject reason and a server timestamp.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Responses
{
	public class CaseOrderResponse
	{
		[JsonProperty("orderId")]
		public string OrderId { get; set; }

		[JsonProperty("caseId")]
		public string CaseId { get; set; }

		[JsonProperty("correlationId")]
		public string CorrelationId { get; set; }

		[JsonProperty("approved")]
		public bool Approved { get; set; }

		[JsonProperty("rejectReason")]
		public string RejectReason { get; set; }

		[JsonProperty("timestamp")]
		public DateTimeOffset Timestamp { get; set; }
	}
}
