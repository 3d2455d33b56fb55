/*
 * Describes the host application and vendor product as JSON; CreateCloudOperationRequest carries
 * it under its appVersion key.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Models

{

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

    public sealed class AppVersion

    {

        [JsonProperty("application")]

        public string? ApplicationName { get; set; }



        [JsonProperty("applicationVersion")]

        public string? ApplicationVersion { get; set; }



        [JsonProperty("productMode")]

        public string? ProductMode { get; set; }



        /// <summary>
        /// ApplicationCID is a non-nullable int, so deserializing without the key gives 0, and
        /// serializing always writes the key.
        /// </summary>
        [JsonProperty("applicationCID")]

        public int ApplicationCID { get; set; }



        [JsonProperty("applicationBranch")]

        public string? ApplicationBranch { get; set; }



        [JsonProperty("vendorProductName")]

        public string? VendorProductName { get; set; }



        [JsonProperty("vendorProductVersion")]

        public string? VendorProductVersion { get; set; }

    }

}
