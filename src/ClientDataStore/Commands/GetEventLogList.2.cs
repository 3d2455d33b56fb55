/*
 * Reads every event logged after a given id, oldest first. For each row it decrypts the stored
 * JSON and maps the integer event type to a concrete Event subclass. Unrecognised types become the
 * shared UnknownEvent instance. A decryption or parse failure in any row aborts the whole read
 * with no partial list, and each failure kind has its own statistics key and exception type.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models.Events;

using Newtonsoft.Json;

#pragma warning disable CA1416
namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class GetEventLogList
   {
      /// <summary>
      /// lastReadEventId works as an exclusive cursor. For example, with ids 1 to 5 stored, passing
      /// 3 returns events 4 and 5.
      /// </summary>
      public static IReadOnlyList<EventEntity> Execute(SQLiteConnection connection, ILogger logger, long lastReadEventId)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));

         logger.Trace($"{nameof(GetEventLogList)} (LastEventId = {lastReadEventId})");

         // ASC ordering returns events in the order they were written, so the last list entry's id
         // can become the next cursor.
         const string SQLEventSelectCommand = @"SELECT id, clients_id, eventTypeId, timestamp, data
FROM EventLogs
WHERE id > $lastReadEventId
ORDER BY id ASC;";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLEventSelectCommand;
               command.Parameters.AddWithValue("$lastReadEventId", lastReadEventId);

               using (SQLiteDataReader reader = command.ExecuteReader())
               {
                  var eventEntities = new List<EventEntity>();

                  while (reader.Read())
                  {
                     // Rows are converted one at a time while the reader is open. The first row
                     // that throws ends the loop and discards the list built so far.
                     EventEntity entity = CreateEntityFromReader(reader, logger);
                     if (entity != null)
                     {
                        eventEntities.Add(entity);
                     }
                  }

                  return eventEntities;
               }
            }
         }
         catch (JsonException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeSession");
            throw new DataStoreException("Failed to deserialize event.", exception);
         }
         catch (System.Security.Cryptography.CryptographicException cryptographicException)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
            throw new DataStoreDecryptionFailedException($"Failed to decrypt event. (Win32-Error-Code=0x{cryptographicException.HResult.ToString("X")})", cryptographicException);
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadEvent");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read an event entry.", exception);
         }
      }

      /// <summary>
      /// Column 1 (clients_id) is selected but not read here. Only id, type, timestamp and the
      /// encrypted data are used.
      /// </summary>
      private static EventEntity CreateEntityFromReader(SQLiteDataReader reader, ILogger logger)
      {
         long localId = reader.GetInt64(0);
         // The stored integer is cast straight to EventType. Values with no named member fall
         // through to the default case below.
         var type = (EventType)reader.GetInt64(2);
         // FromDB yields a nullable value. The null case is replaced with the current UTC time
         // when the entity is built.
         DateTimeOffset? timestamp = Timestamp.FromDB(reader.GetInt64(3));
         string dataJson = Encryption.Decrypt(reader.GetBlobAsByteArray(4));

         return new EventEntity(localId, timestamp ?? DateTimeOffset.UtcNow, CreateEventFromData(type, dataJson));
      }

      /// <summary>
      /// Each known type deserializes into its own event class. Any other value, including unknown
      /// integers, returns the single UnknownEvent.Instance without parsing the data.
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
            default:
               return UnknownEvent.Instance;
         }
      }
   }
}
#pragma warning restore CA1416
