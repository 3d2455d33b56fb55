/*
 * Maps the JSON reply of the app info call: a name-to-link dictionary and its signature string,
 * both optional.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.WebPortal.Responses;

public class AppInfoResponse
{
    [JsonProperty("links")]
    public Dictionary<string, string>? Links { get; internal set; }

    [JsonProperty("linksSignature")]
    public string? LinksSignature { get; internal set; }
}
