/*
 * Returns the stored sessions as a list, either every row of Sessions or only the rows of one user
 * account. Each row goes through GetSession.CreateEntityFromReader. Rows it returns null for,
 * those with an unparseable API version, are left out, so the list can be shorter than the row
 * count. Errors are handled as in GetSession: logged as statistics usage, then rethrown as
 * data-store exceptions, with an integrity check first for SQLite errors.
 */
using System.Collections.Generic;
using System.Data.Common;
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
	internal static class GetSessionList
	{
		public static IReadOnlyList<SessionEntity> Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace("GetSessionList");

			try
			{
				//id, userAccounts_id, apiVersion, type, data, lastModified
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					// Column order matches the ordinals GetSession.CreateEntityFromReader reads;
					// changing one without the other shifts every field.
					cmd.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified FROM Sessions";
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						List<SessionEntity> result = new List<SessionEntity>();
						// An exception from any single row aborts the whole call, so no partial
						// list is returned; an empty table gives an empty list.
						while (reader.Read())
						{
							SessionEntity sessionEntity = GetSession.CreateEntityFromReader(reader, logger);
							if (sessionEntity != null)
							{
								result.Add(sessionEntity);
							}
						}

						return result;
					}
				}
			}
			catch (JsonException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeSession");
				
				throw new DataStoreException("Failed to deserialize session.", ex);
			}
			catch (CryptographicException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");

				throw new DataStoreDecryptionFailedException(
					"Failed to decrypt session. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
			}
			catch (SQLiteException ex)
			{
				// Read failures share the statistics key used by GetSession, so both commands
				// report under the same name.
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadSessionData");

				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

				throw new DataStoreException("Failed to read a session entry.", ex);
			}
		}
		/// <summary>
		/// Same flow as the overload above, filtered by userAccounts_id; an account without
		/// sessions yields an empty list rather than null.
		/// </summary>
		public static IReadOnlyList<SessionEntity> Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger, long userAccountId)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace($"{nameof(GetSessionList)} (UserAccountId = {userAccountId})");

			try
			{
				//id, userAccounts_id, apiVersion, type, data, lastModified
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					cmd.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified FROM Sessions " +
									  "WHERE userAccounts_id = $userAccounts_id";

					cmd.Parameters.AddWithValue("$userAccounts_id", userAccountId);

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						List<SessionEntity> result = new List<SessionEntity>();
						while (reader.Read())
						{
							// Rows are added in the order the reader returns them, and no ORDER BY
							// is given, so callers should not rely on a particular order.
							SessionEntity sessionEntity = GetSession.CreateEntityFromReader(reader, logger);
							if (sessionEntity != null)
							{
								result.Add(sessionEntity);
							}
						}

						return result;
					}
				}
			}
			catch (JsonException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeSession");

				throw new DataStoreException("Failed to deserialize session.", ex);
			}
			catch (CryptographicException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");

				throw new DataStoreDecryptionFailedException(
					"Failed to decrypt session. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
			}
			catch (SQLiteException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadSessionData");

				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

				throw new DataStoreException("Failed to read a session entry.", ex);
			}
		}
	}
}
