/*
 * Deletes one license key by its row id and returns how many rows were removed. On a database
 * error, it logs a usage statistic and defers to the integrity helper.
 */
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class DeleteLicenseKey
    {
        /// <summary>
        /// Execute DeleteLicenseKey command
        /// </summary>
        public static int Execute(SQLiteConnection connection, ILogger logger, long id)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(DeleteLicenseKey)} (Id = {id})");

            // Stays 0 when the delete fails and EnsureIntegrityCheckOrRethrow returns without
            // throwing, so 0 covers both that case and an id that matched nothing.
            int rowsAffected = 0;

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"DELETE FROM {SQLiteSchema.LicenseKeys.TableName} WHERE {SQLiteSchema.LicenseKeys.Id} = $id;";
                    command.Parameters.AddWithValue("$id", id);
                    // Id is the primary key, so the count is 1 for a matching id and 0 otherwise.
                    rowsAffected = command.ExecuteNonQuery();
                }
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteLicenseKey");

                SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException($"Failed to delete license key entry.", ex));
            }

            return rowsAffected;
        }
    }
}
