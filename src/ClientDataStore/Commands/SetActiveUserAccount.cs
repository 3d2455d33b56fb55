/*
 * Records which user account is active by writing a single row to ActiveUserAccount, with the
 * current UTC time as lastModified.
 */
using System;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;
using System.Data.Common;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
	internal static class SetActiveUserAccount
	{
		public static void Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger,
			[NotNull] long userAccountId)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace($"{nameof(SetActiveUserAccount)} (UserAccountId = {userAccountId})");

			try
			{
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					// Every call writes id 0, so where id is a unique key, REPLACE removes the
					// previous row and the table keeps one active account.
					string query = "REPLACE INTO ActiveUserAccount (id, userAccounts_id, lastModified) " +
								   "VALUES (0, $userAccounts_id, $lastModified);";

					cmd.CommandText = query;
					cmd.Parameters.AddWithValue("$userAccounts_id", userAccountId);
					cmd.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(DateTimeOffset.UtcNow));

					cmd.ExecuteNonQuery();
				}
			}
			catch (SQLiteException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteActiveAcc");

				// If EnsureIntegrityCheckOrRethrow returns without throwing, the method ends
				// normally and the caller gets no sign that the write did not happen.
				SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger,
					() => new DataStoreException("Failed to insert or replace the active user account.", ex));
			}
		}
	}
}
