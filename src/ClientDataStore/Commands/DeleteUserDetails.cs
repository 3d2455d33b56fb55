/*
 * Removes cached user-detail rows for an account, either for one API version or for all versions
 * at once. Both overloads follow the same steps: validate the arguments, trace the call, run a
 * parameterised DELETE, and on a SQLite failure record the same usage statistic and defer to the
 * shared integrity-check helper. Neither overload reports how many rows were deleted.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class DeleteUserDetails
{
    /// <summary>
    /// Deletes only the rows stored under the given API version; version must be non-null because
    /// its ValueAsString is bound as the filter value.
    /// </summary>
    public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId, ApiVersion version)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        Verify.EnsureArgumentNotNull(version, nameof(version));
        logger.Trace($"{nameof(DeleteUserDetails)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM UserDetails WHERE userAccounts_id = $id AND apiVersion = $apiVersion";
            command.Parameters.AddWithValue("$id", userAccountId);
            // The version is matched as text, so rows must hold the same ValueAsString form to be
            // found.
            command.Parameters.AddWithValue("$apiVersion", version.ValueAsString);
            command.ExecuteNonQuery();
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteUserDetails");
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException("Failed to delete user details.", ex));
        }
    }

    /// <summary>
    /// Deletes the account's user details for every API version, because apiVersion is left out of
    /// the WHERE clause.
    /// </summary>
    public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(DeleteUserDetails)} (UserAccountId = {userAccountId})");

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM UserDetails WHERE userAccounts_id = $id";
            command.Parameters.AddWithValue("$id", userAccountId);
            command.ExecuteNonQuery();
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteUserDetails");
            SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException("Failed to delete user details.", ex));
        }
    }
}
