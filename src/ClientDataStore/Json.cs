/*
 * Wraps Newtonsoft.Json with shared settings. Dates are parsed as DateTimeOffset and written in
 * ISO 8601 form, and DateTime values are converted to UTC. Parse returns null for JSON null.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore;

internal static class Json
{
    private static JsonSerializerSettings Settings { get; } = new()
    {
        DateParseHandling = DateParseHandling.DateTimeOffset,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    };

    public static string ToString<T>(T graph) => JsonConvert.SerializeObject(graph, Settings);

    public static T? Parse<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
}
