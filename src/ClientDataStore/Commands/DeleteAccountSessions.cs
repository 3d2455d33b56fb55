/*
 * Deletes stored sessions of a user account: either the one for a given API version, or all of
 * them. Each overload runs one parameterized DELETE. On a database error, each logs a usage
 * statistic and calls EnsureIntegrityCheckOrRethrow with a factory for a data store exception.
 * When that call returns rather than throws, the error is not passed on and the method returns
 * normally. Deleting rows that do not exist is not an error.
 */
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class DeleteAccountSessions
    {
        /// <summary>
        /// Execute DeleteAccountSessions commands
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId, ApiVersion version)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger,     nameof(logger));
            Verify.EnsureArgumentNotNull(version,    nameof(version));

            logger.Trace($"{nameof(DeleteAccountSessions)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

            try
            {
                using (var command = connection.CreateCommand())
                {
                    // Sessions is unique per account and version, so this removes at most one row.
                    // The version is matched in the same string form that AddOrUpdateSession
                    // stores.
                    command.CommandText = $"DELETE FROM {SQLiteSchema.Sessions.TableName} WHERE {SQLiteSchema.Sessions.UserAccountId} = $userAccounts_id AND {SQLiteSchema.Sessions.ApiVersion} = $apiVersion;";
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.UserAccountId}", userAccountId);
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.ApiVersion}",    version.ValueAsString);
                    command.ExecuteNonQuery();
                }
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteAccountSessions");

                // The exception is built only if the helper invokes the factory.
                SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException($"Failed to delete account sessions.", ex));
            }
        }

        /// <summary>
        /// Execute DeleteAccountSessions commands
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(DeleteAccountSessions)} (UserAccountId = {userAccountId})");

            try
            {
                using (var command = connection.CreateCommand())
                {
                    // Without the version filter, every session of the account is removed, across
                    // all API versions.
                    command.CommandText = $"DELETE FROM {SQLiteSchema.Sessions.TableName} WHERE {SQLiteSchema.Sessions.UserAccountId} = $userAccounts_id;";
                    command.Parameters.AddWithValue($"${SQLiteSchema.Sessions.UserAccountId}", userAccountId);
                    command.ExecuteNonQuery();
                }
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeleteAccountSessions");

                SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException($"Failed to delete account sessions.", ex));
            }
        }
    }
}
