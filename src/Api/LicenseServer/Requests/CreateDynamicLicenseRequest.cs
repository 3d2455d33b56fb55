/*
 * Body of the dynamic license POST. The client checks only ProductMode as non-empty, so the other
 * three may be null.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Requests
{
	public class CreateDynamicLicenseRequest
	{
		[JsonProperty("productMode")]
		public string ProductMode { get; set; }

		[JsonProperty("companyId")]
		public string CompanyId { get; set; }

		[JsonProperty("orderId")]
		public string OrderId { get; set; }

		[JsonProperty("region")]
		public string Region { get; set; }
	}
}
