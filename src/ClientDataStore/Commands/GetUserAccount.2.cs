/*
 * Looks up one row of the UserAccounts table and maps it to a UserAccountEntity, either by the
 * pair of user id and identity provider or by the row id. Both overloads run a parameterized
 * SELECT and return null with a trace message when nothing matches. Otherwise they convert the
 * first row through CreateEntityFromReader, which GetUserAccountList also uses. SQLite errors are
 * recorded in statistics, followed by an integrity check on the connection, and rethrown as
 * DataStoreException.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class GetUserAccount
    {
        public static UserAccountEntity Execute(SQLiteConnection connection, ILogger logger, string userId, string identityProvider)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            // The user id is logged only through WebPortalStatistics.HashUserIdForStatistics,
            // while the identity provider is logged as given.
            logger.Trace($"{nameof(GetUserAccount)} (UserId = {WebPortalStatistics.HashUserIdForStatistics(userId)}, IP = {identityProvider})");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified " +
                    "FROM UserAccounts " +
                    "WHERE userId = $userId AND identityProvider = $identityProvider";

                    command.Parameters.AddWithValue("$userId", userId);
                    command.Parameters.AddWithValue("$identityProvider", identityProvider);

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        // An empty result is not an error: the caller gets null, and only a trace
                        // line is written.
                        if (!result.Read())
                        {
                            logger.Trace($"A user account with the given userId and identityProvider does not exist.");
                            return null;
                        }

                        // Both userId and identityProvider had to match; if several rows match,
                        // only the first is mapped.
                        return CreateEntityFromReader(result);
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

        /// <summary>
        /// Uses the same query shape and error mapping as the other overload, keyed on the table's
        /// id column. The id appears in the not-found trace message.
        /// </summary>
        public static UserAccountEntity Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(GetUserAccount)} (UserAccountId = {userAccountId})");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified " +
                    "FROM UserAccounts " +
                    "WHERE id = $id";

                    command.Parameters.AddWithValue("$id", userAccountId);

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        if (!result.Read())
                        {
                            logger.Trace($"A user account with id {userAccountId} does not exist.");
                            return null;
                        }

                        return CreateEntityFromReader(result);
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

        /// <summary>
        /// Reads columns by position, so the SELECT must list id, userId, identityProvider,
        /// hasRealIdentity, lastLogin, lastLoginError, lastLogout and lastModified in that order.
        /// Each timestamp column is read as a 64-bit integer and converted by Timestamp.FromDB.
        /// </summary>
        internal static UserAccountEntity CreateEntityFromReader(SQLiteDataReader reader)
        {
            var localId = reader.GetInt64(0);
            var userId = reader.GetStringOrNull(1);
            var identityProvider = reader.GetStringOrNull(2);
            var hasRealIdentity = reader.GetBoolean(3);
            var lastLogin = Timestamp.FromDB(reader.GetInt64(4));
            var lastLoginError = Timestamp.FromDB(reader.GetInt64(5));
            var lastLogout = Timestamp.FromDB(reader.GetInt64(6));
            var lastModified = Timestamp.FromDB(reader.GetInt64(7));

            return new UserAccountEntity()
            {
                LocalId = localId,
                IdentityProvider = identityProvider,
                HasRealIdentity = hasRealIdentity,
                LastLogin = lastLogin,
                LastLoginError = lastLoginError,
                LastLogout = lastLogout,
                UserId = userId,
                LastModified = lastModified
            };
        }
    }
}
