/*
 * Reads every row of the UserAccounts table and maps each one through
 * GetUserAccount.CreateEntityFromReader, so the column list must match that method's positional
 * reads. An empty table yields an empty list. SQLite errors are recorded in statistics, checked
 * for integrity and rethrown as DataStoreException.
 */
using System.Collections.Generic;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;
namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class GetUserAccountList
    {
        public static IReadOnlyList<UserAccountEntity> Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            logger.Trace($"{nameof(GetUserAccountList)}");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified " +
                    "FROM UserAccounts";

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        var accounts = new List<UserAccountEntity>();
                        while (result.Read())
                        {
                            // Unlike GetSessionList, no row is skipped here, because the account
                            // mapper always returns an entity for a row it has read.
                            accounts.Add(GetUserAccount.CreateEntityFromReader(result));
                        }

                        return accounts;
                    }
                }
            }
            catch (SQLiteException sex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadAcc");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException($"Failed to read user account entry.", sex);
            }
        }
    }
}
