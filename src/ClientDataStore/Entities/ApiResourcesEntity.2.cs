/*
 * Holds the API resources for one API version: a signature and, for V1, a map of link names to
 * strings serialized under "links".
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
