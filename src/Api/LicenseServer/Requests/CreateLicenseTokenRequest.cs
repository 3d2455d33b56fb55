/*
 * Body of the token creation POST: the license key under the JSON name key, plus app info wrapped
 * in a MessageEnvelope.
 */
using Newtonsoft.Json;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Requests
{
	public class CreateLicenseTokenRequest
	{
		[JsonProperty("key")]
		public string LicenseKey { get; set; }

		[JsonProperty("appInfo")]
		public MessageEnvelope<WebPortalAppInfo> AppInfo { get; set; }
	}
}
