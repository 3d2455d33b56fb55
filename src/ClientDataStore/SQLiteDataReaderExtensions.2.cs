using System;
using System.Data.SQLite;
using System.IO;
using DentalConfig.Utils;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore;

internal static class SQLiteDataReaderExtensions
{
    // System.Data.SQLite.dll may use DeflateStream internally and completely messes up the data!
    // Make sure that this is only used instead of SQLiteBlob.GetBytes() and SQLiteBlob.Read() in order to prevent decompression!
    public static byte[] GetBlobAsByteArray(this SQLiteDataReader reader, int ordinal)
    {
        try
        {
            using var stream = reader.GetStream(ordinal);
            // The blob length must fit into an int, because it sizes a single array.
            var capacity = (int)stream.Length;
            var buffer = new byte[capacity];
            if (StreamUtils.ReadAtLeast(stream, buffer, 0, capacity) < capacity)
                throw new IOException("Could not read all bytes until end of the stream");

            return buffer;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or NotSupportedException)
        {
            // A blob that cannot be read is returned as an empty array, so callers cannot tell it
            // apart from a stored empty value.
            return Array.Empty<byte>();
        }
    }

    public static string? GetStringOrNull(this SQLiteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return null;

        return reader.GetString(ordinal);
    }
}
