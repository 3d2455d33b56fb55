/*
 * Deletes every license key row belonging to one user account and returns how many rows SQLite
 * removed. SQLite failures are recorded as a usage statistic and passed to the shared
 * integrity-check helper together with a factory for the wrapping DataStoreException.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class DeleteLicenseKeysForAccount
{
    public static int Execute(SQLiteConnection connection, ILogger logger, long accountId)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(DeleteLicenseKeysForAccount)} (AccountId = {accountId})");

        var rowsAffected = 0;
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM LicenseKeys WHERE userAccounts_id = $accountId;";
            command.Parameters.AddWithValue("$accountId", accountId);
            // ExecuteNonQuery reports the deleted row count, so an account with no keys yields 0,
            // not an error.
            rowsAffected = command.ExecuteNonQuery();
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteLicenseKeysForAccount");
            // If the helper returns without throwing, rowsAffected keeps its initial 0 and that is
            // what the caller gets.
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException($"Failed to delete all license keys for account (AccountId={accountId}).", ex));
        }

        return rowsAffected;
    }
}
