namespace Welnodor.WebPortalClient.Api.LicenseServer
{
	/// <summary>
	/// Configuration parameters used to initialize new instances of the <see cref="LicenseServerApiClient"/> class.
	/// </summary>
	public class LicenseServerApiClientConfig : ApiClientBaseConfig
	{
		/// <summary>
		/// There is no default value. The client reads it on every request, so it must be set
		/// before the first call.
		/// </summary>
		public LicenseServerApiEndpoints Endpoints { get; set; }
	}
}
