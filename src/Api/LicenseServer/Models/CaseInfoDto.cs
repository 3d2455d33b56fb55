/*
 * JSON shape of a case's identifiers. The three Guid fields are nullable, so a case can leave any
 * of them unset.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Models
{
	public class CaseInfoDto
	{
		[JsonProperty("projectGuid")]
		public Guid? ProjectGuid { get; set; }

		[JsonProperty("databaseGuid")]
		public Guid? DatabaseGuid { get; set; }

		[JsonProperty("patientGuid")]
		public Guid? PatientGuid { get; set; }

		[JsonProperty("importedOrderId")]
		public string ImportedOrderId { get; set; }

		[JsonProperty("orderId")]
		public string OrderId { get; set; }
	}
}
