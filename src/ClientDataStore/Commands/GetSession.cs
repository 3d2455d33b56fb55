/*
 * Looks up one stored session, either by user account and API version or by its local row id, and
 * turns the row into a SessionEntity. CreateEntityFromReader, which GetSessionList also uses,
 * decrypts the data column and parses it as JSON only for API version V1. Both lookups return null
 * when no row matches. They map JSON, cryptographic and SQLite errors to data-store exceptions
 * after logging a statistics usage event.
 */
using System;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
	internal sealed class GetSession
	{
		[CanBeNull]
		public static SessionEntity Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger, long userAccountId, [NotNull] ApiVersion version)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace($"{nameof(GetSession)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

			try
			{
				//id, userAccounts_id, apiVersion, type, data, lastModified
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					cmd.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified FROM Sessions " +
									  $"WHERE userAccounts_id = $userAccounts_id AND apiVersion = $apiVersion";

					cmd.Parameters.AddWithValue("$userAccounts_id", userAccountId);
					cmd.Parameters.AddWithValue("$apiVersion", version.ValueAsString);

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						// Only the first matching row is read; if several rows share the account
						// and version, the rest are ignored.
						if (reader.Read())
						{
							return CreateEntityFromReader(reader, logger);
						}

						return null;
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

				// The integrity check runs on the same connection before the original
				// SQLiteException is wrapped and thrown.
				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

				throw new DataStoreException("Failed to read a session entry.", ex);
			}
		}

		[CanBeNull]
		public static SessionEntity Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger, long id)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace($"{nameof(GetSession)} (Id = {id})");

			try
			{
				//id, userAccounts_id, apiVersion, type, data, lastModified
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					cmd.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified FROM Sessions " +
									  $"WHERE id = $id";

					cmd.Parameters.AddWithValue("$id", id);

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							return CreateEntityFromReader(reader, logger);
						}

						return null;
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

		/// <summary>
		/// Reads columns by ordinal, so the callers' SELECT must list id, userAccounts_id,
		/// apiVersion, type, data, lastModified in that order. Returns null when the stored version
		/// string does not parse, and the list commands rely on this to skip such rows.
		/// </summary>
		[CanBeNull]
		internal static SessionEntity CreateEntityFromReader([NotNull] SQLiteDataReader reader, [NotNull] ILogger logger)
		{
			long localId = reader.GetInt64(0);
			long userAccountId = reader.GetInt64(1);
			string version = reader.GetStringOrNull(2);
			string type = reader.GetStringOrNull(3);
			// Decryption happens before the version is checked, so an undecryptable data blob
			// throws even for a row that would otherwise be returned as null.
			string decryptedString = Encryption.Decrypt(reader.GetBlobAsByteArray(4));

			var lastModified = Timestamp.FromDB(reader.GetInt64(5));

			if (!ApiVersion.TryParse(version, out var apiVersion))
				return null;
			
			var entity = new SessionEntity()
			{
				Version = apiVersion,
				LastModified = lastModified,
				LocalId = localId,
				Type = type,
				UserAccountId = userAccountId
			};

			// Only V1 payloads are deserialised. For any other parsed version the entity is still
			// returned, with DataV1 left unset and a warning logged.
			if (apiVersion == ApiVersion.V1)
			{
				entity.DataV1 = Json.Parse<SessionDataV1>(decryptedString);
			}
			else
			{
				logger.Warn($"Failed to read session data due to an unsupported api-version '{apiVersion}'.");
			}

			return entity;
		}
	}
}
