/*
 * Deletes one user account row by id and returns nothing, so a missing id is not reported. A
 * SQLite failure is logged as a usage statistic and routed through the shared integrity-check
 * helper with a factory for the wrapping DataStoreException.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class DeleteUserAccount
{
    public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(DeleteUserAccount)} (UserAccountId = {userAccountId})");

        try
        {
            using var command = connection.CreateCommand();
            // Unlike the sibling delete commands, this statement has no trailing semicolon; SQLite
            // accepts a single statement either way.
            command.CommandText = "DELETE FROM UserAccounts WHERE id = $id";
            command.Parameters.AddWithValue("$id", userAccountId);
            command.ExecuteNonQuery();
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteAcc");
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException("Failed to delete user account.", ex));
        }
    }
}
