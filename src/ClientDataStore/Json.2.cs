/*
 * Serializes objects to JSON text and parses them back with Newtonsoft.Json, both directions
 * sharing one settings object so that date handling matches on write and read.
 */
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal static class Json
    {
        /// <summary>
        /// Date-looking strings are read as DateTimeOffset, dates are written in ISO 8601 form and
        /// DateTime values are converted to UTC.
        /// </summary>
        private static JsonSerializerSettings Settings { get; } = new JsonSerializerSettings
                                                                     {
                                                                         DateParseHandling = DateParseHandling.DateTimeOffset,
                                                                         DateFormatHandling = DateFormatHandling.IsoDateFormat,
                                                                         DateTimeZoneHandling = DateTimeZoneHandling.Utc
                                                                     };

        public static string ToString<T>(T graph)
        {
            return JsonConvert.SerializeObject(graph, Settings);
        }

        public static T Parse<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
