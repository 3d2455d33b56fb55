/*
 * Body of the token refresh POST, carrying the current token string.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Requests
{
	public class RefreshLicenseTokenRequest
	{
		[JsonProperty("token")]
		public string Token { get; set; }
	}
}
