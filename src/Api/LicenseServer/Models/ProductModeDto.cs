/*
 * Pairs a product mode name with its string key/value data, both bound to JSON names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Models
{
    public class ProductModeDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("data")]
        public IDictionary<string, string> Data { get; set; }
    }
}
