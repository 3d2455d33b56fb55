/*
 * Loads one row of UserAccounts, found either by the pair of user id and identity provider or by
 * local id, and maps it to a UserAccountEntity. Both lookups write a trace message and return null
 * when no row matches. CreateEntityFromReader is shared with GetUserAccountList. Since no column
 * is decrypted, only SQLite errors are caught; they are logged as statistics usage, checked for
 * integrity and rethrown.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;
using System.Data;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
	internal static class GetUserAccount
	{
		[CanBeNull]
		public static UserAccountEntity Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger,
			[NotNull] string userId, [NotNull] string identityProvider)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			// The user id passes through WebPortalStatistics.HashUserIdForStatistics rather than
			// being written to the trace as is, while the identity provider is logged directly.
			logger.Trace($"{nameof(GetUserAccount)} (UserId = {WebPortalStatistics.HashUserIdForStatistics(userId)}, " +
				$"IP = {identityProvider})");

			try
			{
				//id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					// Both the user id and the identity provider must match; the same user id
					// under another provider matches a different row or none.
					cmd.CommandText = "SELECT id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified " +
									  "FROM UserAccounts WHERE userId = $userId AND identityProvider = $identityProvider";

					cmd.Parameters.AddWithValue("$userId", userId);
					cmd.Parameters.AddWithValue("$identityProvider", identityProvider);

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						if (!reader.Read())
						{
							logger.Trace("A user account with the given userId and identityProvider does not exist.");

							return null;
						}

						// Only the first matching row is mapped; further rows, if any, are not
						// read.
						return CreateEntityFromReader(reader);
					}
				}
			}
			catch (SQLiteException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadAcc");

				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

				throw new DataStoreException("Failed to read user account entry.", ex);
			}
		}

		[CanBeNull]
		public static UserAccountEntity Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger, long userAccountId)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace($"{nameof(GetUserAccount)} (UserAccountId = {userAccountId})");

			try
			{
				//id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					cmd.CommandText = "SELECT id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified " +
									  "FROM UserAccounts WHERE id = $id";

					cmd.Parameters.AddWithValue("$id", userAccountId);

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						if (!reader.Read())
						{
							logger.Trace($"A user account with id {userAccountId} does not exist.");
							return null;
						}

						return CreateEntityFromReader(reader);
					}
				}
			}
			catch (SQLiteException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadAcc");

				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

				throw new DataStoreException("Failed to read user account entry.", ex);
			}
		}

		/// <summary>
		/// Reads columns by ordinal, so every SELECT feeding it must keep the order id, userId,
		/// identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified.
		/// Unlike GetSession.CreateEntityFromReader, it never returns null.
		/// </summary>
		[NotNull]
		internal static UserAccountEntity CreateEntityFromReader([NotNull] SQLiteDataReader reader)
		{
			long userAccountId = reader.GetInt64(0);
			string userId = reader.GetStringOrNull(1);
			string identityProvider = reader.GetStringOrNull(2);
			bool hasRealIdentity = reader.GetBoolean(3);
			// The four timestamp columns are stored as 64-bit integers and converted with
			// Timestamp.FromDB.
			var lastLogin = Timestamp.FromDB(reader.GetInt64(4));
			var lastLoginError = Timestamp.FromDB(reader.GetInt64(5));
			var lastLogout = Timestamp.FromDB(reader.GetInt64(6));
			var lastModified = Timestamp.FromDB(reader.GetInt64(7));

			return new UserAccountEntity()
			{
				LocalId = userAccountId,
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
