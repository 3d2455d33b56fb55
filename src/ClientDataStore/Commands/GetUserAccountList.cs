/*
 * Returns every row of UserAccounts as entities built by GetUserAccount.CreateEntityFromReader; an
 * empty table gives an empty list. SQLite errors are logged as statistics usage, followed by an
 * integrity check, and rethrown as DataStoreException.
 */
using System.Collections.Generic;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
	internal static class GetUserAccountList
	{
		public static IReadOnlyList<UserAccountEntity> Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace("GetUserAccountList");

			try
			{
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					// The column list must stay in the order GetUserAccount.CreateEntityFromReader
					// reads by ordinal.
					cmd.CommandText = "SELECT id, userId, identityProvider, hasRealIdentity, lastLogin, lastLoginError, lastLogout, lastModified FROM UserAccounts";
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						List<UserAccountEntity> result = new List<UserAccountEntity>();
						while (reader.Read())
						{
							// No null check is needed, since CreateEntityFromReader builds a new
							// entity for every row it reads.
							result.Add(GetUserAccount.CreateEntityFromReader(reader));
						}

						return result;
					}
				}
			}
			catch (SQLiteException ex)
			{
				// Uses the same statistics key as the single-account lookups in GetUserAccount.
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadAcc");
				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
				throw new DataStoreException("Failed to read user account entry.", ex);
			}
		}
	}
}
