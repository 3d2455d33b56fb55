/*
 * Reply to token creation, holding the new token as a string.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Responses
{
	public class CreateLicenseTokenResponse
	{
		[JsonProperty("token")]
		public string Token { get; set; }
	}
}
