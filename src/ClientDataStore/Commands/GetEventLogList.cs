/*
 * Fetches all events logged after a given id in ascending id order, decrypting each row's payload
 * and deserializing it into the concrete event class chosen by its stored type code. The reader
 * helper builds the EventEntity, and the type switch maps codes to classes, with unrecognized
 * codes falling back to UnknownEvent.Instance. JSON, decryption and SQLite failures abort the
 * whole read and are rethrown as data-store exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Security.Cryptography;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models.Events;
using Newtonsoft.Json;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class GetEventLogList
{
    public static IReadOnlyList<EventEntity> Execute(SQLiteConnection connection, ILogger logger, long lastReadEventId)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(GetEventLogList)} (LastEventId = {lastReadEventId})");

        try
        {
            using var command = connection.CreateCommand();
            // The bound id is exclusive: with lastReadEventId 5 and stored ids 3, 6 and 9, rows 6
            // and 9 are returned in that order.
            command.CommandText = "SELECT id, clients_id, eventTypeId, timestamp, data FROM EventLogs WHERE id > $lastReadEventId ORDER BY id ASC;";
            command.Parameters.AddWithValue("$lastReadEventId", lastReadEventId);
            using var reader = command.ExecuteReader();
            var list = new List<EventEntity>();
            while (reader.Read())
            {
                // Decryption and parsing run per row inside the reader loop, so one bad row stops
                // the whole list.
                var entity = CreateEntityFromReader(reader, logger);
                if (entity == null)
                    continue;

                list.Add(entity);
            }
            // When nothing newer exists the list is empty, not null.
            return list;
        }
        catch (JsonException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeSession");
            throw new DataStoreException("Failed to deserialize event.", ex);
        }
        catch (CryptographicException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
            throw new DataStoreDecryptionFailedException("Failed to decrypt event. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadEvent");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read an event entry.", ex);
        }
    }

    /// <summary>
    /// Reads columns by position in the query's order; clients_id at index 1 is selected but not
    /// used.
    /// </summary>
    private static EventEntity CreateEntityFromReader(SQLiteDataReader reader, ILogger logger)
    {
        var id = reader.GetInt64(0);
        // The stored integer is cast straight to EventType without a range check, so an unlisted
        // value reaches the switch's default branch.
        var eventType = (EventType)reader.GetInt64(2);
        var timestamp = Timestamp.FromDB(reader.GetInt64(3));
        var data = Encryption.Decrypt(reader.GetBlobAsByteArray(4));
        // A null result from Timestamp.FromDB is replaced by the current UTC time, so such an
        // event appears as just created.
        return new EventEntity(id, timestamp.HasValue ? timestamp.GetValueOrDefault() : DateTimeOffset.UtcNow, CreateEventFromData(eventType, data));
    }

    /// <summary>
    /// Each known type code maps to one event class. A new EventType needs a case here, otherwise
    /// its events come back as UnknownEvent.Instance and their payload is not used.
    /// </summary>
    private static Event CreateEventFromData(EventType type, string data)
    {
        switch (type)
        {
            case EventType.AccountRemoved:
                return Json.Parse<AccountRemovedEvent>(data);
            case EventType.AccountAdded:
                return Json.Parse<AccountAddedEvent>(data);
            case EventType.AccountLoggedIn:
                return Json.Parse<AccountLoggedInEvent>(data);
            case EventType.AccountLoggedOut:
                return Json.Parse<AccountLoggedOutEvent>(data);
            case EventType.ActiveAccountChanged:
                return Json.Parse<ActiveAccountChangedEvent>(data);
            case EventType.SoftwareLicenseCheckRequired:
                return Json.Parse<SoftwareLicenseCheckRequiredEvent>(data);
            case EventType.SoftwareLicenseTokenCreated:
                return Json.Parse<SoftwareLicenseTokenCreatedEvent>(data);
            case EventType.SoftwareLicenseTokenDownloaded:
                return Json.Parse<SoftwareLicenseTokenDownloadedEvent>(data);
            case EventType.SoftwareLicenseTokenRefreshed:
                return Json.Parse<SoftwareLicenseTokenRefreshedEvent>(data);
            case EventType.SoftwareLicenseTokenUpgraded:
                return Json.Parse<SoftwareLicenseTokenUpgradedEvent>(data);
            case EventType.ActiveSoftwareLicenseKeyChanged:
                return Json.Parse<ActiveSoftwareLicenseKeyChangedEvent>(data);
            default:
                return UnknownEvent.Instance;
        }
    }
}
