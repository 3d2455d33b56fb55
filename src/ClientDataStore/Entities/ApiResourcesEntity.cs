/*
 * ApiResourcesEntity pairs an API version and signature with an optional V1 payload whose links
 * map is serialized under the JSON key "links".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal sealed class ApiResourcesDataV1
    {
        [JsonProperty("links")]
        public Dictionary<string, string>? Links { get; set; }
    }

    internal sealed class ApiResourcesEntity : Entity
    {
        public ApiVersion Version { get; set; }
        public string? Signature { get; set; }
        public ApiResourcesDataV1? DataV1 { get; set; }
    }
}
