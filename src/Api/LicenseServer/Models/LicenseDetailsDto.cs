/*
 * JSON model of the detail fields of a license, such as modules, customer, product mode and flags
 * stored as ints.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Models
{
	public class LicenseDetailsDto
	{
		/// <summary>
		/// Modules starts as an empty array, so it is not null unless the JSON explicitly sets it
		/// to null.
		/// </summary>
		public LicenseDetailsDto()
		{
			Modules = new string[0];
		}

		[JsonProperty("modules")]
		public string[] Modules { get; set; }

		[JsonProperty("modules64")]
		public string Modules64 { get; set; }

		[JsonProperty("buildDongleType")]
		public int BuildDongleType { get; set; }

		[JsonProperty("customerId")]
		public int CustomerId { get; set; }

		[JsonProperty("demo")]
		public int Demo { get; set; }

		[JsonProperty("maintenanceRequired")]
		public int MaintenanceRequired { get; set; }

		[JsonProperty("medical")]
		public int Medical { get; set; }

		[JsonProperty("regulatoryMarket")]
		public string RegulatoryMarket { get; set; }

		[JsonProperty("productMode")]
		public string ProductMode { get; set; }

		/// <summary>
		/// Nullable, so a missing caseOrderBehavior stays null instead of becoming 0.
		/// </summary>
		[JsonProperty("caseOrderBehavior")]
		public int? CaseOrderBehavior { get; set; }
	}
}
