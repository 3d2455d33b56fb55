using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Welnodor.WebPortalClient.Api.WebPortal.Requests;

/*
 {
        clientVersion: string
        applicationCID: int
        applicationType: string
        applicationVersion: string
        appInfo: {
            type: string
            version: uint
            creationTime: string
            data: string
        }
    }
 */
/// <summary>
/// App Request with app info.
/// </summary>
public class AppInfoRequest
{ 
    [JsonProperty("clientVersion")]
    public string? ClientVersion { get; set; }
    
    [JsonProperty("applicationCID")]
    public int ApplicationCID { get; set; }
    
    [JsonProperty("applicationType")]
    public string? ApplicationType { get; set; }

    [JsonProperty("applicationVersion")] 
    public string? ApplicationVersion { get; set; }

    [JsonProperty("appInfo")]
    public MessageEnvelope<WebPortalAppInfo>? AppInfo { get; set; }
}
