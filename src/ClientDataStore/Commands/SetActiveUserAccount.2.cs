/*
 * Records which user account is active by writing one ActiveUserAccount row that holds a fixed id
 * of 0, the account id, and the current UTC time as lastModified. SQLite write errors are recorded
 * in statistics and passed to EnsureIntegrityCheckOrRethrow with a factory for the exception.
 */
using System;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;
namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class SetActiveUserAccount
    {
        public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            logger.Trace($"{nameof(SetActiveUserAccount)} (UserAccountId = {userAccountId})");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // REPLACE INTO deletes any row that conflicts on a unique key before
                    // inserting. Because the id written is always the constant 0, at most one row
                    // is kept if id is unique.
                    command.CommandText = "REPLACE INTO ActiveUserAccount (id, userAccounts_id, lastModified) VALUES (0, $userAccounts_id, $lastModified);";
                    command.Parameters.AddWithValue("$userAccounts_id", userAccountId);
                    command.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(DateTimeOffset.UtcNow));

                    command.ExecuteNonQuery();
                }
            }
            catch (SQLiteException sex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteActiveAcc");
                SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () =>
                {
                    return new DataStoreException($"Failed to insert or replace the active user account.", sex);
                });
            }
        }
    }
}
