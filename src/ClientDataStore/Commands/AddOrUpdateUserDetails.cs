/*
 * Stores the user details of one account for one API version. It inserts a row, or refreshes the
 * timestamp and data of the existing row. For V1, the DataV1 object is serialized with
 * JsonConvert, encrypted, and written in a single SQLite upsert whose RETURNING clause supplies
 * the row id. The id and the write time are set on the passed entity before it is returned.
 * Encryption and database failures are logged to usage statistics and rethrown as data store
 * exceptions, a database failure only after the integrity check has run.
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
    internal static class AddOrUpdateUserDetails
    {
        /// <summary>
        /// Execute AddOrUpdateUserDetails command
        /// </summary>
        public static UserDetailsEntity Execute(SQLiteConnection connection, ILogger logger, UserDetailsEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            logger.Trace($"{nameof(AddOrUpdateUserDetails)} (UserAccountId = {entity.UserAccountId})");

            var buffer = string.Empty;
            // One timestamp serves both the stored LastModified and the entity's LastModified.
            var now = DateTimeOffset.UtcNow;

            if (entity.Version == ApiVersion.V1)
            {
                // This uses JsonConvert.SerializeObject directly rather than the Json.ToString
                // helper. For any other version, buffer stays empty, and that empty text is
                // encrypted instead.
                buffer = JsonConvert.SerializeObject(entity.DataV1);
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    // The update rewrites only LastModified and Data and leaves UserAccountId and
                    // ApiVersion alone. The returned Id therefore identifies the same row across
                    // repeated saves for one account and version.
                    command.CommandText = $"INSERT INTO {SQLiteSchema.UserDetails.TableName} " +
                                          $"  ({SQLiteSchema.UserDetails.UserAccountId}, {SQLiteSchema.UserDetails.ApiVersion}, {SQLiteSchema.UserDetails.LastModified}, {SQLiteSchema.UserDetails.Data}) " +
                                          $"  VALUES ($userAccounts_id, $apiVersion, $lastModified, $data) " +
                                          $"ON CONFLICT DO UPDATE SET" +
                                          $"  {SQLiteSchema.UserDetails.LastModified}=$lastModified, " +
                                          $"  {SQLiteSchema.UserDetails.Data}=$data " +
                                          $"RETURNING {SQLiteSchema.UserDetails.Id};";
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserDetails.UserAccountId}", entity.UserAccountId);
                    // The version is written in its string form.
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserDetails.ApiVersion}", entity.Version.ValueAsString);
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserDetails.LastModified}", Timestamp.ToDB(now));
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserDetails.Data}", Encryption.Encrypt(buffer));

                    // ExecuteScalar reads the single RETURNING value, the row Id, for both the
                    // insert path and the update path.
                    entity.LocalId = Convert.ToInt64(command.ExecuteScalar());
                    entity.LastModified = now;

                    return entity;
                }
            }
            catch (JsonException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeUserDetails");

                throw new DataStoreException($"Failed to serialize user details.", ex);
            }
            catch (CryptographicException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");

                throw new DataStoreEncryptionFailedException($"Failed to encrypt user details. (Win32-Error-Code=0x{ex.HResult.ToString("X")})", ex);
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteSession");

                // The integrity check runs before the data store exception is thrown.
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

                throw new DataStoreException($"Failed to insert or replace a user details entry.", ex);
            }
        }
    }
}
