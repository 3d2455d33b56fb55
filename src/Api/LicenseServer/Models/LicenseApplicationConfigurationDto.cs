/*
 * JSON model of an application entry: its name, major and minor version, minimum and maximum
 * engine build, and a list of individually blocked engine builds.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Api.LicenseServer.Models
{
	public class LicenseApplicationConfigurationDto
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("majorVersion")]
		public int MajorVersion { get; set; }

		[JsonProperty("minorVersion")]
		public int MinorVersion { get; set; }

		[JsonProperty("minEngineBuild")]
		public int MinEngineBuild { get; set; }

		[JsonProperty("maxEngineBuild")]
		public int MaxEngineBuild { get; set; }

		[JsonProperty("blockedEngineBuilds")]
		public int[] BlockedEngineBuilds { get; set; }
	}
}
