/*
 * Saves a user account's session for one API version. It inserts a row, or replaces the type and
 * data of the row already held for that account and version. Only V1 sessions carry a payload:
 * their DataV1 is serialized to JSON, encrypted, and written together with the version string, the
 * type and one timestamp in a single SQLite upsert. The row id returned by the statement and the
 * timestamp are set on the passed entity, which is then returned. Encryption and database errors
 * are logged to usage statistics and rethrown as data store exceptions, database errors only after
 * an integrity check.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using System;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateSession
    {
        /// <summary>
        /// Execute AddOrUpdateSession command
        /// </summary>
        public static SessionEntity Execute(SQLiteConnection connection, ILogger logger, SessionEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            logger.Trace($"{nameof(AddOrUpdateSession)} (UserAccountId = {entity.UserAccountId})");

            var buffer = string.Empty;
            // Captured once so that the database row and the returned entity carry the same
            // LastModified value.
            var now = DateTimeOffset.UtcNow;

            // For any other version, buffer stays empty, and that empty text is what gets
            // encrypted into the Data column.
            if (entity.Version == ApiVersion.V1)
            {
                buffer = Json.ToString(entity.DataV1);
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    // The Sessions table's UNIQUE(UserAccountId, ApiVersion) is the constraint
                    // that turns a repeat save into an update. The update never changes
                    // UserAccountId or ApiVersion, and RETURNING gives the Id of the inserted or
                    // updated row.
                    command.CommandText = $"INSERT INTO {SQLiteSchema.Sessions.TableName} " +
                                          $"  ({SQLiteSchema.Sessions.UserAccountId}, {SQLiteSchema.Sessions.ApiVersion}, {SQLiteSchema.Sessions.LastModified}, {SQLiteSchema.Sessions.Type}, {SQLiteSchema.Sessions.Data}) " +
                                          $"  VALUES ($userAccounts_id, $apiVersion, $lastModified, $type, $data) " +
                                          $"ON CONFLICT DO UPDATE SET" +
                                          $"  {SQLiteSchema.Sessions.LastModified}=$lastModified, " +
                                          $"  {SQLiteSchema.Sessions.Type}=$type, " +
                                          $"  {SQLiteSchema.Sessions.Data}=$data " +
                                          $"RETURNING {SQLiteSchema.Sessions.Id};";
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.UserAccountId}", entity.UserAccountId);
                    // Stored as the version's string form, the same form DeleteAccountSessions
                    // matches on when it removes a single version.
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.ApiVersion}", entity.Version.ValueAsString);
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.LastModified}", Timestamp.ToDB(now));
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.Type}", entity.Type);
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.Data}", Encryption.Encrypt(buffer));

                    // The scalar is the RETURNING Id, so repeated saves for one account and
                    // version give the same LocalId.
                    entity.LocalId = Convert.ToInt64(command.ExecuteScalar());
                    entity.LastModified = now;

                    return entity;
                }
            }
            catch (JsonException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeSession");

                throw new DataStoreException($"Failed to serialize session.", ex);
            }
            catch (CryptographicException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");

                // The hexadecimal HResult keeps the platform error code readable in the message;
                // -1 would print as 0xFFFFFFFF.
                throw new DataStoreEncryptionFailedException($"Failed to encrypt session. (Win32-Error-Code=0x{ex.HResult.ToString("X")})", ex);
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteSession");

                // The integrity check runs before the exception is thrown, so a failed write also
                // checks the database.
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

                throw new DataStoreException($"Failed to insert or replace a session entry.", ex);
            }
        }
    }
}
