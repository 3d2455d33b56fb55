/*
 * JSON model of one application a license covers: its name, major and minor version, an engine
 * build range, and a list of blocked builds.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models
{
    public class LicenseApplicationConfiguration
    {
        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("majorVersion")] public int MajorVersion { get; set; }

        [JsonProperty("minorVersion")] public int MinorVersion { get; set; }

        [JsonProperty("minEngineBuild")] public int MinEngineBuild { get; set; }

        [JsonProperty("maxEngineBuild")] public int MaxEngineBuild { get; set; }

        [JsonProperty("blockedEngineBuilds")] public int[] BlockedEngineBuilds { get; set; }
    }
}
