/*
 * Stores one event as a row in EventLogs. The whole event is serialized to JSON, encrypted, and
 * written with its client id, its numeric event type and the current UTC time. Serialization,
 * encryption and SQLite failures each record their own usage statistic and are rethrown as
 * data-store exceptions. Only the SQLite path also runs the integrity check on the connection.
 */
using System;
using System.Data.SQLite;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models.Events;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddEventLog
    {
        public static void Execute(SQLiteConnection connection, ILogger logger, Event entity)
        {
            Verify.EnsureArgumentNotNull(connection);
            Verify.EnsureArgumentNotNull(logger);
            Verify.EnsureArgumentNotNull(entity);

            logger.Trace(nameof(AddEventLog));
            try
            {
                const string sqlInsertNewEventLog =
                    "INSERT INTO EventLogs (clients_id, eventTypeId, timestamp, data) "
                    + "  VALUES ($clients_id, $eventTypeId, $timestamp, $data)";
                using var command = connection.CreateCommand();
                command.CommandText = sqlInsertNewEventLog;
                command.Parameters.AddWithValue("$clients_id", entity.ClientId);
                // The enum is stored as its underlying number, so renumbering EventType values
                // changes the number written for a type.
                command.Parameters.AddWithValue("$eventTypeId", (long)entity.EventType);
                // The timestamp is the moment of insertion, not any time carried inside the event.
                command.Parameters.AddWithValue("$timestamp", Timestamp.ToDB(DateTimeOffset.UtcNow));
                command.Parameters.AddWithValue("$data", Encryption.Encrypt(Json.ToString(entity)));
                command.ExecuteNonQuery();
            }
            catch (Newtonsoft.Json.JsonException jsonEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeEvent");
                throw new DataStoreException("Failed to serialize event.", jsonEx);
            }
            catch (System.Security.Cryptography.CryptographicException cryptEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");
                // HResult is printed as uppercase hex; for example, an HResult of -1 appears as
                // 0xFFFFFFFF.
                throw new DataStoreEncryptionFailedException($"Failed to encrypt event. (Win32-Error-Code=0x{cryptEx.HResult:X})", cryptEx);
            }
            catch (SQLiteException sqlEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteEvent");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException("Failed to insert an event entity.", sqlEx);
            }
        }
    }
}
