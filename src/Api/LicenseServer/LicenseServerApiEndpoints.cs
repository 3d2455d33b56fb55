/*
 * Builds the license server URLs as strings from one base address. Fixed paths are properties, and
 * paths for a single resource are methods that take a key or id. A static switch maps an
 * environment value to a base address. The API client wraps each string in a Uri before sending.
 */
using System;
using Welnodor.WebPortalClient;

namespace Welnodor.WebPortalClient.Api.LicenseServer
{
	public class LicenseServerApiEndpoints
	{
		public LicenseServerApiEndpoints(string baseEndpoint)
		{
			if(string.IsNullOrEmpty(baseEndpoint))
			{
				throw new ArgumentNullException(nameof(baseEndpoint));
			}
			BaseEndpoint = baseEndpoint;
		}

		public string BaseEndpoint { get; set; }
		/// <summary>
		/// Each endpoint is recomputed on every read from the current BaseEndpoint, so assigning
		/// BaseEndpoint later moves all derived paths with it.
		/// </summary>
		public string TimeEndpoint => $"{BaseEndpoint}/time";
		public string LicensesEnpoint => $"{BaseEndpoint}/licenses";
		/// <summary>
		/// With base B this gives B/licenses/keys?includeLicenseDetails=true, so the query string
		/// is part of the returned value.
		/// </summary>
		public string LicenseKeysEnpoint => $"{LicensesEnpoint}/keys?includeLicenseDetails=true";
		public string LicenseTokenEndpoint => $"{BaseEndpoint}/tokens";
		public string LicenseTokenRefreshEndpoint => $"{LicenseTokenEndpoint}/refresh";
		public string DynamicLicenseEndpoint => $"{LicensesEnpoint}/dynamic";
		public string CaseOrdersEndpoint => $"{BaseEndpoint}/case-orders";

		public string GetActivateLicenseKeyEndpoint(string licenseKey)
			=> $"{LicensesEnpoint}/keys/{licenseKey}/activate";

		public string GetLicenseTokenDownloadEndpoint(string licenseKey, string guidlOrGuidn)
			=> $"{LicenseTokenEndpoint}/{licenseKey}/{Uri.EscapeDataString(guidlOrGuidn)}";

		public string GetUpgradeLicenseTokenEndpoint(string licenseKey, string licenseTokenJti)
			=> $"{LicenseTokenEndpoint}/{licenseKey}/{licenseTokenJti}";

		public static string GetBaseEndpoint(SoftwareLicenseServerEnvironment environment)
		{
			// Any environment value not named in an arm, including an undefined enum value, falls
			// to the final default arm.
			return environment switch {
				SoftwareLicenseServerEnvironment.Staging => "https://staging.licensing.example",
				SoftwareLicenseServerEnvironment.StagingPPR => "https://ppr.licensing.example",
				SoftwareLicenseServerEnvironment.QAS => "https://qas.licensing.example",
				SoftwareLicenseServerEnvironment.Development => "https://dev.licensing.example",
				SoftwareLicenseServerEnvironment.Local => "http://localhost:4100",
				_ => "https://licensing.example"
			};
		}
	}
}
