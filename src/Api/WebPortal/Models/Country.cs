/*
 * Country model nested in Address, holding a name, a code, a short code and a calling phone code,
 * all as nullable strings.
 */
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Models

{

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

    public sealed class Country

    {

        [JsonProperty("name")]

        public string? Name { get; set; }



        [JsonProperty("code")]

        public string? Code { get; set; }



        [JsonProperty("shortCode")]

        public string? ShortCode { get; set; }



        [JsonProperty("callingPhoneCode")]

        public string? CallingPhoneCode { get; set; }

    }

}
