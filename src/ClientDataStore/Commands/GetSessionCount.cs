/*
 * Counts rows in the Sessions table, either all of them or only those whose apiVersion is in a
 * given list. The overload without a list passes an empty array and so counts everything. SQLite
 * errors trigger an integrity check and are rethrown as DataStoreException.
 */
using System;
using System.Collections.Generic;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;
using System.Data.Common;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
	internal static class GetSessionCount
	{
		public static int Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger)
		{
			return Execute(connection, logger, Array.Empty<ApiVersion>());
		}

		public static int Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger, [NotNull] IReadOnlyList<ApiVersion> versions)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));
			Verify.EnsureArgumentNotNull(versions, nameof(versions));

			logger.Trace("GetSessionCount");

			try
			{
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					if (versions != null && versions.Count > 0)
					{
						// One named parameter per version keeps the values out of the SQL text;
						// for two versions the clause becomes apiVersion in ($apiVersion0,
						// $apiVersion1).
						string[] parameterNames = new string[versions.Count];
						for (int i = 0; i < versions.Count; i++)
						{
							parameterNames[i] = "$apiVersion" + i;
							cmd.Parameters.AddWithValue(parameterNames[i], versions[i]?.ToString());
						}

						cmd.CommandText = $"SELECT COUNT(id) FROM Sessions WHERE apiVersion in ({string.Join(", ", parameterNames)});";
					}
					else
					{
						cmd.CommandText = "SELECT COUNT(id) FROM Sessions";
					}					

					// Convert.ToInt32 turns the 64-bit value SQLite returns for COUNT into an int.
					int count = Convert.ToInt32(cmd.ExecuteScalar());
					logger.Trace($"Detected {count} current session{(count > 0 ? "s" : string.Empty)}.");
					return count;
				}
			}
			catch (SQLiteException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadASessions");
				
				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
				throw new DataStoreException("$Failed to read number of sessions from the database.", ex);
			}
		}
	}
}
