/*
 * PATCH body for a token upgrade, sending the machine guidN.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Requests
{
	public class UpgradeLicenseTokenRequest
	{
		[JsonProperty("guidn")]
		public string MachineGuidN { get; set; }
	}
}
