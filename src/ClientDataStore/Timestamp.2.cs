using System;

namespace Welnodor.WebPortalClient.ClientDataStore;

internal static class Timestamp
{
    // Called when writing to the database:
    public static long ToDB(DateTimeOffset? value) => value?.ToUnixTimeMilliseconds() ?? 0;

    // Called when reading from the database:
    public static DateTimeOffset? FromDB(long value) => value <= 0 ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds(value);
}
