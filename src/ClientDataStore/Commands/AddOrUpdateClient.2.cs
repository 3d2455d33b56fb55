/*
 * Inserts or refreshes the row for one installed client application and returns the entity with
 * its row id and timestamps filled in. A client is matched on install path, application name and
 * application version. On a conflict, the existing row's API version, client version and both
 * timestamps are overwritten. The id comes back through RETURNING and is read with ExecuteScalar.
 * SQLite failures are counted, followed by an integrity check, and rethrown as DataStoreException.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using System;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateClient
    {
        public static ClientEntity Execute(SQLiteConnection connection, ILogger logger, ClientEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            logger.Trace($"{nameof(AddOrUpdateClient)} (ApplicationName = {entity.ApplicationName}, ApplicationVersion = {entity.ApplicationVersion}).");

            try
            {
                // One instant serves as lastModified and, when the entity has none, as lastUsed,
                // so a first save stores equal values in both columns.
                var timestamp = DateTimeOffset.UtcNow;

                using (var cmd = connection.CreateCommand())
                {
                    // The WHERE clause limits the update to a row with the same three identity
                    // columns. If the conflicting row differs there, nothing is updated and
                    // RETURNING yields no row; ExecuteScalar then returns null, which
                    // Convert.ToInt64 turns into 0.
                    cmd.CommandText =
                        @"INSERT INTO Clients (installPath, applicationName, applicationVersion, apiVersion, clientVersion, lastModified, lastUsed)
                          VALUES ($installPath, $applicationName, $applicationVersion, $apiVersion, $clientVersion, $lastModified, $lastUsed)
                          ON CONFLICT DO UPDATE SET
                            apiVersion=$apiVersion,
                            clientVersion=$clientVersion,
                            lastModified=$lastModified,
                            lastUsed=$lastUsed
                          WHERE
                            installPath=$installPath AND applicationName=$applicationName AND applicationVersion=$applicationVersion
                          RETURNING id;";

                    cmd.Parameters.AddWithValue("$installPath", entity.InstallPath);
                    cmd.Parameters.AddWithValue("$applicationName", entity.ApplicationName);
                    cmd.Parameters.AddWithValue("$applicationVersion", entity.ApplicationVersion);
                    cmd.Parameters.AddWithValue("$apiVersion", entity.Version.ValueAsString);
                    cmd.Parameters.AddWithValue("$clientVersion", entity.ClientVersion);
                    cmd.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(timestamp));
                    // For example, with LastUsed null and the current time T, lastUsed is stored
                    // as T; an explicit earlier value is kept unchanged.
                    cmd.Parameters.AddWithValue("$lastUsed", Timestamp.ToDB(entity.LastUsed ?? timestamp));

                    // The returned id is written to LocalId, so HasLocalId becomes true for any
                    // non-negative id.
                    entity.LocalId = Convert.ToInt64(cmd.ExecuteScalar());
                    entity.LastModified = timestamp;
                    entity.LastUsed = entity.LastUsed ?? timestamp;

                    return entity;
                }
            }
            catch (SQLiteException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteClient");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException("Failed to insert or replace a client entry.", e);
            }
        }
    }
}
