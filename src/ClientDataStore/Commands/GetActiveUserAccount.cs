/*
 * Returns the user account currently marked active, found by joining UserAccounts to the
 * ActiveUserAccount table, or null when no account is marked. SQLite errors trigger the integrity
 * check and are rethrown as DataStoreException.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class GetActiveUserAccount
{
    public static UserAccountEntity Execute(SQLiteConnection connection, ILogger logger)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(GetActiveUserAccount)}");

        try
        {
            using var command = connection.CreateCommand();
            // id and lastModified are qualified with UserAccounts so the query picks those columns
            // unambiguously from the account table.
            command.CommandText = "SELECT UserAccounts.id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, UserAccounts.lastModified FROM UserAccounts INNER JOIN ActiveUserAccount ON UserAccounts.id = ActiveUserAccount.userAccounts_id;";
            using var reader = command.ExecuteReader();
            // If several rows were marked active, only the first row SQLite returns would be used.
            if (!reader.Read())
            {
                return null;
            }

            return GetUserAccount.CreateEntityFromReader(reader);
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadActiveAcc");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read active user account entry.", ex);
        }
    }
}
