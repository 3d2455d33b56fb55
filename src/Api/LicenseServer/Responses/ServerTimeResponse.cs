/*
 * Server clock reply that GetServerTimeAsync reads from the time endpoint.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Responses
{
    class ServerTimeResponse
    {
        [JsonProperty("time")]
        public DateTimeOffset Time { get; set; }
    }
}
