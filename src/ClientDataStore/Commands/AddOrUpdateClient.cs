/*
 * Registers an installed client application, keyed by install path, application name and
 * application version. A new combination inserts a row; an existing one has its API version,
 * client version and both timestamps updated. The row id from RETURNING, the modification time and
 * the effective last-used time are copied onto the entity, which is returned. SQLite errors record
 * a usage statistic, run the integrity check and surface as DataStoreException.
 */
using System;
using System.Data.SQLite;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateClient
    {
        public static ClientEntity Execute(SQLiteConnection connection, ILogger logger, ClientEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection);
            Verify.EnsureArgumentNotNull(logger);
            Verify.EnsureArgumentNotNull(entity);

            logger.Trace($"{nameof(AddOrUpdateClient)} (ApplicationName = {entity.ApplicationName}, ApplicationVersion = {entity.ApplicationVersion}).");

            try
            {
                var lastModified = DateTimeOffset.UtcNow;
                // The update branch never changes installPath, applicationName or
                // applicationVersion, and its WHERE clause lets it apply only when all three match
                // the new values.
                const string sqlInsertOrReplace =
                    "INSERT INTO Clients (installPath, applicationName, applicationVersion, apiVersion, clientVersion, lastModified, lastUsed) "
                    + "  VALUES ($installPath, $applicationName, $applicationVersion, $apiVersion, $clientVersion, $lastModified, $lastUsed) "
                    + "ON CONFLICT DO UPDATE SET "
                    + "  apiVersion=$apiVersion, "
                    + "  clientVersion=$clientVersion, "
                    + "  lastModified=$lastModified, "
                    + "  lastUsed=$lastUsed "
                    + "WHERE "
                    + "  installPath=$installPath AND applicationName=$applicationName AND applicationVersion=$applicationVersion "
                    + "RETURNING id;";
                using var command = connection.CreateCommand();
                command.CommandText = sqlInsertOrReplace;
                command.Parameters.AddWithValue("$installPath", entity.InstallPath);
                command.Parameters.AddWithValue("$applicationName", entity.ApplicationName);
                command.Parameters.AddWithValue("$applicationVersion", entity.ApplicationVersion);
                command.Parameters.AddWithValue("$apiVersion", entity.Version.ValueAsString);
                command.Parameters.AddWithValue("$clientVersion", entity.ClientVersion);
                command.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(lastModified));
                // A missing LastUsed falls back to the same value used for lastModified; for
                // example, with LastUsed null at 10:00 UTC, both columns get 10:00.
                command.Parameters.AddWithValue("$lastUsed", Timestamp.ToDB(entity.LastUsed.GetValueOrDefault(lastModified)));
                entity.LocalId = Convert.ToInt64(command.ExecuteScalar());
                entity.LastModified = lastModified;
                // Applies the same fallback so the entity holds exactly what was written.
                entity.LastUsed = entity.LastUsed.GetValueOrDefault(lastModified);
                return entity;
            }
            catch (SQLiteException sqlEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteClient");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException("Failed to insert or replace a client entry.", sqlEx);
            }
        }
    }
}
