/*
 * Removes the single active-user-account row, so that no account is marked active, using one
 * DELETE on the singleton id. A database error is logged to usage statistics, triggers an
 * integrity check, and is rethrown as a data store exception.
 */
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class ClearActiveUserAccount
    {
        /// <summary>
        /// Execute ClearActiveUserAccount command
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(ClearActiveUserAccount)}");

            try
            {
                using (var command = connection.CreateCommand())
                {
                    // SingletonId is written into the SQL text rather than bound as a parameter.
                    // If no such row exists, the delete affects nothing and raises no error.
                    command.CommandText = $"DELETE FROM {SQLiteSchema.ActiveUserAccount.TableName} WHERE {SQLiteSchema.ActiveUserAccount.Id} = {SQLiteSchema.ActiveUserAccount.SingletonId};";
                    command.ExecuteNonQuery();
                }
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBClearActiveAcc");

                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

                throw new DataStoreException($"Failed to clear active user account entry.", ex);
            }
        }
    }
}
