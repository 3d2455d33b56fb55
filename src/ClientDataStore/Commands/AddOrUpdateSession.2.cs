/*
 * Upserts the session record for a user account. Version V1 session data (tokens, ids and flags)
 * is serialized to JSON, encrypted and stored with the account id, API version, session type and a
 * UTC write time. On a conflict only lastModified, type and data are rewritten, so the existing
 * row keeps its account id and API version. The row id from RETURNING and the write time are
 * copied onto the entity, which is then returned. Encryption and SQLite failures are counted in
 * usage statistics and rethrown as data store exceptions; SQLite ones are rethrown after an
 * integrity check.
 */
using System;
using System.Data.SQLite;
using System.Security.Cryptography;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateSession
    {
        public static SessionEntity Execute(
            SQLiteConnection connection, ILogger logger, SessionEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            logger.Trace($"{nameof(AddOrUpdateSession)} (UserAccountId = {entity.UserAccountId})");

            // For versions other than V1 this stays empty, and the empty string is what gets
            // encrypted into data.
            string? dataAsString = string.Empty;
            DateTimeOffset lastModified = DateTimeOffset.UtcNow;

            if (entity.Version == ApiVersion.V1)
            {
                dataAsString = Json.ToString(entity.DataV1);
            }

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    // ON CONFLICT has no target, so any uniqueness constraint the insert violates
                    // turns it into an update of that row. RETURNING id yields the id whether the
                    // row was new or already existed.
                    cmd.CommandText =
                        @"INSERT INTO Sessions (userAccounts_id, apiVersion, lastModified, type, data)
                          VALUES ($userAccounts_id, $apiVersion, $lastModified, $type, $data)
                          ON CONFLICT DO UPDATE SET
                            lastModified=$lastModified,
                            type=$type,
                            data=$data
                          RETURNING id;";

                    cmd.Parameters.AddWithValue("$userAccounts_id", entity.UserAccountId);
                    cmd.Parameters.AddWithValue("$apiVersion", entity.Version.ValueAsString);
                    cmd.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(lastModified));
                    cmd.Parameters.AddWithValue("$type", entity.Type);
                    // Tokens never reach the table in plain form; only the encrypted JSON is
                    // stored.
                    cmd.Parameters.AddWithValue("$data", Encryption.Encrypt(dataAsString));

                    // The entity's incoming LocalId plays no part; the id comes from the row that
                    // was inserted or updated.
                    entity.LocalId = Convert.ToInt64(cmd.ExecuteScalar());
                    entity.LastModified = lastModified;

                    return entity;
                }
            }
            catch (JsonException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeSession");
                throw new DataStoreException(
                    "Failed to serialize session.",
                    e);
            }
            catch (CryptographicException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");
                throw new DataStoreEncryptionFailedException(
                    String.Format(
                        "Failed to encrypt session. (Win32-Error-Code=0x{0})",
                        e.HResult.ToString("X")),
                    e);
            }
            catch (SQLiteException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteSession");
                // SQLite failures trigger an integrity check on this connection before being
                // rethrown.
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException(
                    "Failed to insert or replace a session entry.",
                    e);
            }
        }
    }
}
