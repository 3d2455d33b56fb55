/*
 * Helpers for reading columns from a SQLiteDataReader: one reads a whole BLOB as a byte array, the
 * other reads a text column that may be NULL.
 */
using System;
using System.Data.SQLite;
using System.IO;

using DentalConfig.Utils;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal static class SQLiteDataReaderExtensions
    {
        /// <summary>
        /// Reads the full blob into a buffer sized from the stream length and treats a short read
        /// as an IOException. That exception, InvalidOperationException and NotSupportedException
        /// all yield an empty array, so callers cannot tell a failed read from an empty blob.
        /// </summary>
        public static byte[] GetBlobAsByteArray(this SQLiteDataReader reader, int ordinal)
        {
            try
            {
                using Stream blobStream = reader.GetStream(ordinal);
                // The length is cast to int, which limits the blobs this method can read to
                // int.MaxValue bytes.
                int blobLength = (int)blobStream.Length;
                byte[] buffer = new byte[blobLength];
                int blobBytesRead = StreamUtils.ReadAtLeast(blobStream, buffer, 0, blobLength);
                if (blobBytesRead < blobLength)
                    throw new IOException("Could not read all bytes until end of the stream");
                return buffer;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is NotSupportedException)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Database NULL gives null; any other value is read with GetString.
        /// </summary>
        public static string GetStringOrNull(this SQLiteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? default : reader.GetString(ordinal);
        }
    }
}
