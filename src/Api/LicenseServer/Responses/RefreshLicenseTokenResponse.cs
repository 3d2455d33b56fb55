/*
 * Reply to a token refresh, holding the new token string.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Responses
{
	public class RefreshLicenseTokenResponse
	{
		[JsonProperty("token")]
		public string Token { get; set; }
	}
}
