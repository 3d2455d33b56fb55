/*
 * Postal address model mapped from JSON by Newtonsoft.Json, with a nested Country object. Every
 * field is nullable and stays null when its key is missing.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Models

{

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

    public sealed class Address

    {

        [JsonProperty("name")]

        public string? Name { get; set; }



        /// <summary>
        /// This key is snake_case, unlike the camelCase keys of the other fields, so it must stay
        /// postal_code.
        /// </summary>
        [JsonProperty("postal_code")]

        public string? PostalCode { get; set; }



        [JsonProperty("region")]

        public string? Region { get; set; }



        [JsonProperty("phoneLandline")]

        public string? PhoneLandline { get; set; }



        [JsonProperty("phoneMobile")]

        public string? PhoneMobile { get; set; }



        [JsonProperty("addressType")]

        public string? AddressType { get; set; }



        [JsonProperty("country")]

        public Country? Country { get; set; }

    }

}
