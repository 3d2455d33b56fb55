/*
 * Reply to a token upgrade, carrying the upgraded token string.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Responses
{
	public class UpgradeLicenseTokenResponse
	{
		[JsonProperty("token")]
		public string Token { get; set; }
	}
}
