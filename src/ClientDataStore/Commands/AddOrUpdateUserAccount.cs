/*
 * Records a user account keyed by user id and identity provider. It creates the row on first
 * sight, and afterwards refreshes the identity flag and the login, login-error, logout and
 * modification times. One SQLite upsert does the work and returns the row id, which is written
 * back with the modification time onto the passed entity. A database error is logged to usage
 * statistics and handed to EnsureIntegrityCheckOrRethrow together with a factory for the exception
 * to raise. If that call returns instead of throwing, the method returns null.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateUserAccount
    {
        /// <summary>
        /// Execute AddOrUpdateUserAccount command
        /// </summary>
        public static UserAccountEntity Execute(SQLiteConnection connection, ILogger logger, UserAccountEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger,     nameof(logger));
            Verify.EnsureArgumentNotNull(entity,     nameof(entity));

            // The trace shows the value from HashUserIdForStatistics instead of the raw UserId;
            // the identity provider is logged as is.
            logger.Trace($"{nameof(AddOrUpdateUserAccount)} (UserId = {WebPortalStatistics.HashUserIdForStatistics(entity.UserId)}, IP = {entity.IdentityProvider})");

            try
            {
                var now = DateTimeOffset.UtcNow;

                using (var command = connection.CreateCommand())
                {
                    // UserAccounts has UNIQUE(UserId, IdentityProvider), so that pair selects the
                    // row to update and is itself never rewritten. Example: saving ("a", "p") into
                    // an empty table inserts a row and returns Id 1. Saving ("a", "p") again
                    // updates row 1 and RETURNING gives 1 again, while ("a", "q") inserts a new
                    // row.
                    command.CommandText = $"INSERT INTO {SQLiteSchema.UserAccounts.TableName} " +
                                          $"  ({SQLiteSchema.UserAccounts.UserId}, {SQLiteSchema.UserAccounts.IdentityProvider}, {SQLiteSchema.UserAccounts.HasRealIdentity}, {SQLiteSchema.UserAccounts.LastLogin}, {SQLiteSchema.UserAccounts.LastLoginError}, {SQLiteSchema.UserAccounts.LastLogout}, {SQLiteSchema.UserAccounts.LastModified}) " +
                                          $"  VALUES ($userId, $identityProvider, $hasRealIdentity, $lastLogin, $lastLoginError, $lastLogout, $lastModified) " +
                                          $"ON CONFLICT DO UPDATE SET" +
                                          $"  {SQLiteSchema.UserAccounts.HasRealIdentity}=$hasRealIdentity, " +
                                          $"  {SQLiteSchema.UserAccounts.LastLogin}=$lastLogin, " +
                                          $"  {SQLiteSchema.UserAccounts.LastLoginError}=$lastLoginError, " +
                                          $"  {SQLiteSchema.UserAccounts.LastLogout}=$lastLogout, " +
                                          $"  {SQLiteSchema.UserAccounts.LastModified}=$lastModified " +
                                          $"RETURNING {SQLiteSchema.UserAccounts.Id};";
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserAccounts.UserId}",           entity.UserId);
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserAccounts.IdentityProvider}", entity.IdentityProvider);
                    // Stored as INTEGER 1 or 0, because SQLite has no boolean column type.
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserAccounts.HasRealIdentity}",  entity.HasRealIdentity ? 1L : 0L);
                    // All three event times pass through Timestamp.ToDB as the entity holds them;
                    // only LastModified comes from the current clock.
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserAccounts.LastLogin}",        Timestamp.ToDB(entity.LastLogin));
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserAccounts.LastLoginError}",   Timestamp.ToDB(entity.LastLoginError));
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserAccounts.LastLogout}",       Timestamp.ToDB(entity.LastLogout));
                    command.Parameters.AddWithValue($"${SQLiteSchema.UserAccounts.LastModified}",     Timestamp.ToDB(now));

                    // Only LocalId and LastModified change on the entity; its other fields already
                    // hold what was written.
                    entity.LocalId      = Convert.ToInt64(command.ExecuteScalar());
                    entity.LastModified = now;

                    return entity;
                }
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteAcc");

                // The exception is passed as a factory, so it is only built if the helper invokes
                // it.
                SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () => new DataStoreException($"Failed to insert or replace an user account entry.", ex));

                // Reached only when the integrity helper returns without throwing, so callers must
                // allow for a null result.
                return null;
            }
        }
    }
}
