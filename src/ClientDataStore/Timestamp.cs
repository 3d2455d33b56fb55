/*
 * Converts optional timestamps to Unix milliseconds for storage and back, with 0 standing for
 * null.
 */
using System;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal static class Timestamp
    {
        public static long ToDB(DateTimeOffset? value)
        {
            return value != null
                ? value.GetValueOrDefault().ToUnixTimeMilliseconds()
                : 0;
        }

        /// <summary>
        /// Any value at or below 0 reads back as null, so a time at or before the Unix epoch does
        /// not round-trip; null goes to 0 and back to null.
        /// </summary>
        public static DateTimeOffset? FromDB(long value)
        {
            return value <= 0
                ? (DateTimeOffset?)null
                : DateTimeOffset.FromUnixTimeMilliseconds(value);
        }
    }
}
