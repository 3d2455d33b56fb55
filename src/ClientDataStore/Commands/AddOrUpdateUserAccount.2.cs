/*
 * Upserts a user account row holding a user id, an identity provider, a real-identity flag and the
 * last login, login-error and logout times. On a conflict, every column except userId and
 * identityProvider is overwritten. The row id from RETURNING and the UTC write time are written
 * onto the entity, which is returned. SQLite failures are not thrown directly. Instead, a factory
 * for the exception is passed to EnsureIntegrityCheckOrRethrow, and the method returns null
 * whenever that call returns.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using System;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateUserAccount
    {
        public static UserAccountEntity? Execute(SQLiteConnection connection, ILogger logger, UserAccountEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            // The user id is logged only in the form produced by HashUserIdForStatistics, so the
            // raw value does not appear in this trace line.
            logger.Trace($"{nameof(AddOrUpdateUserAccount)} (UserId = {WebPortalStatistics.HashUserIdForStatistics(entity.UserId)}, IP = {entity.IdentityProvider})");

            try
            {
                var timestamp = DateTimeOffset.UtcNow;

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText =
                    @"INSERT INTO UserAccounts (userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified)
                          VALUES ($userId, $identityProvider, $hasRealIdentity, $lastLogin, $lastLoginError, $lastLogout, $lastModified)
                          ON CONFLICT DO UPDATE SET
                            hasRealIdentity=$hasRealIdentity,
                            lastLogin=$lastLogin,
                            lastLoginError=$lastLoginError,
                            lastLogout=$lastLogout,
                            lastModified=$lastModified
                          RETURNING id;";

                    cmd.Parameters.AddWithValue("$userId", entity.UserId);
                    cmd.Parameters.AddWithValue("$identityProvider", entity.IdentityProvider);
                    // The flag is stored as the integer 1 or 0, because SQLite has no separate
                    // boolean storage class.
                    cmd.Parameters.AddWithValue("$hasRealIdentity", entity.HasRealIdentity ? 1L : 0L);
                    cmd.Parameters.AddWithValue("$lastLogin", Timestamp.ToDB(entity.LastLogin));
                    cmd.Parameters.AddWithValue("$lastLoginError", Timestamp.ToDB(entity.LastLoginError));
                    cmd.Parameters.AddWithValue("$lastLogout", Timestamp.ToDB(entity.LastLogout));
                    cmd.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(timestamp));

                    entity.LocalId = Convert.ToInt64(cmd.ExecuteScalar());
                    entity.LastModified = timestamp;

                    return entity;
                }
            }
            catch (SQLiteException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteAcc");
                // The lambda defers creating the DataStoreException, so it is built only if
                // EnsureIntegrityCheckOrRethrow throws it.
                SQLiteDatabase.EnsureIntegrityCheckOrRethrow(
                    connection, logger,
                    () => new DataStoreException(
                        "Failed to insert or replace an user account entry.",
                        e));
            }

            // Reached only through the catch path when EnsureIntegrityCheckOrRethrow returns
            // without throwing, so callers must allow for a null result.
            return null;
        }
    }
}
