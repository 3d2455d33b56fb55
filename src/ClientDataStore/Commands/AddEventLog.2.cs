/*
 * Writes one event to the EventLogs table. The whole event is serialized to JSON, encrypted, and
 * stored with its client id, its numeric event type and the time of writing. Each kind of failure
 * is counted in usage statistics under its own key and then rethrown wrapped. Serialization and
 * SQLite errors become DataStoreException, and encryption errors become
 * DataStoreEncryptionFailedException.
 */
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models.Events;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddEventLog
    {
        public static void Execute(
            SQLiteConnection connection,
            ILogger logger,
            Event entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            logger.Trace(nameof(AddEventLog));

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText =
                        @"INSERT INTO EventLogs (clients_id, eventTypeId, timestamp, data)
                          VALUES ($clients_id, $eventTypeId, $timestamp, $data)";

                    cmd.Parameters.AddWithValue("$clients_id", entity.ClientId);
                    cmd.Parameters.AddWithValue("$eventTypeId", (long)entity.EventType);
                    // The stored timestamp is the moment of insertion in UTC, not any time carried
                    // inside the event itself.
                    cmd.Parameters.AddWithValue("$timestamp", Timestamp.ToDB(System.DateTimeOffset.UtcNow));
                    // Serialization runs inside the try, so a JsonException here reaches the
                    // serialization handler below; only the ciphertext, not the JSON, lands in the
                    // data column.
                    cmd.Parameters.AddWithValue("$data", Encryption.Encrypt(Json.ToString(entity)));

                    cmd.ExecuteNonQuery();
                }
            }
            catch (JsonException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeEvent");
                throw new DataStoreException("Failed to serialize event.", e);
            }
            catch (CryptographicException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");
                // ToString("X") prints the HRESULT as two's-complement hex, so an HResult of
                // -2146893813 appears as 0x8009000B in the message.
                throw new DataStoreEncryptionFailedException(
                    string.Format(
                        "Failed to encrypt event. (Win32-Error-Code=0x{0})",
                        e.HResult.ToString("X")),
                    e);
            }
            catch (SQLiteException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteEvent");
                // The integrity check runs on the same connection before the wrapped exception is
                // thrown, so it happens on every SQLite write failure here.
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException("Failed to insert an event entity.", e);
            }
        }
    }
}
