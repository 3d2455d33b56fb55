using System.Diagnostics.CodeAnalysis;

using Welnodor.WebPortalClient.Api.WebPortal.Models;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Requests;



/// <summary>

///     Request the given operation be created, this will validate the license if needed, but not login. If login is needed

///     it will return an appropriate response

/// </summary>

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

[SuppressMessage("ReSharper", "InconsistentNaming")]

internal sealed class CreateCloudOperationRequest

{

    [JsonProperty("operation")] public string? Operation { get; set; }



    [JsonProperty("unitCount")] public int UnitCount { get; set; }



    [JsonProperty("client")] public string? Client { get; set; }



    [JsonProperty("license")] public string? License { get; set; }



    [JsonProperty("licenseCheck")] public string? LicenseCheckData { get; set; }



    [JsonProperty("appVersion")] public AppVersion? ApplicationVersion { get; set; }

}
