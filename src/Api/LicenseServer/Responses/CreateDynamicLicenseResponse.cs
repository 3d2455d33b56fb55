/*
 * Result of creating a dynamic license: both the license and its license key, reusing the shared
 * license DTOs.
 */
using Welnodor.WebPortalClient.Api.LicenseServer.Models;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Responses
{
	public class CreateDynamicLicenseResponse
	{
		[JsonProperty("license")]
		public LicenseDto License { get; set; }

		[JsonProperty("licenseKey")]
		public LicenseKeyDto LicenseKey { get; set; }
	}
}
