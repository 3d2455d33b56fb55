/*
 * Body that VerifyCaseOrderAsync posts to the case-orders endpoint. It combines case identifiers,
 * scan and DICOM data hashes, export data, the license token jti, and details of the calling
 * application and vendor product.
 */
using System;
using System.Collections.Generic;
using Welnodor.WebPortalClient.Api.LicenseServer.Models;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Requests
{
	public class CaseOrderRequest
	{
		[JsonProperty("orderType")]
		public string OrderType { get; set; }

		[JsonProperty("caseInfo")]
		public CaseInfoDto CaseInfo { get; set; }

		/// <summary>
		/// Nullable, so a request can leave designGuid unset.
		/// </summary>
		[JsonProperty("designGuid")]
		public Guid? DesignGuid { get; set; }

		[JsonProperty("projectName")]
		public string ProjectName { get; set; }

		[JsonProperty("scanFilesHash")]
		public string ScanFilesHash { get; set; }

		[JsonProperty("dicomDataHash")]
		public string DicomDataHash { get; set; }

		[JsonProperty("exportData")]
		public IDictionary<string, string> ExportData { get; set; }

		/// <summary>
		/// Comparing this value with CaseOrderResponse.CorrelationId ties a reply to the request
		/// that produced it.
		/// </summary>
		[JsonProperty("correlationId")]
		public string CorrelationId { get; set; }

		[JsonProperty("licenseTokenJti")]
		public string LicenseTokenJti { get; set; }

		[JsonProperty("productMode")]
		public ProductModeDto ProductMode { get; set; }

		[JsonProperty("applicationName")]
		public string ApplicationName { get; set; }

		[JsonProperty("applicationVersion")]
		public string ApplicationVersion { get; set; }

		/// <summary>
		/// The property name differs from the JSON key applicationCID. Renaming the property keeps
		/// the wire format, but editing the attribute changes it.
		/// </summary>
		[JsonProperty("applicationCID")]
		public int ApplicationCustomerId { get; set; }

		[JsonProperty("applicationBranch")]
		public string ApplicationBranch { get; set; }

		[JsonProperty("engineBuild")]
		public int EngineBuild { get; set; }

		[JsonProperty("vendorProductName")]
		public string VendorProductName { get; set; }

		[JsonProperty("vendorProductVersion")]
		public string VendorProductVersion { get; set; }
	}
}
