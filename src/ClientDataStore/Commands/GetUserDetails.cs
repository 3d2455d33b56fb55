/*
 * Loads the decrypted user details stored for one user account and API version, returning null
 * when no row exists. The data blob is decrypted before the version is checked, and the JSON is
 * parsed into DataV1 only for V1; other versions give an entity without data. JSON and
 * cryptographic failures are rethrown as data-store exceptions after a statistics usage event.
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
using System.Linq;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
	internal static class GetUserDetails
	{
		[CanBeNull]
		public static UserDetailsEntity Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger,
			long userAccountId, [NotNull] ApiVersion version)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));
			Verify.EnsureArgumentNotNull(version, nameof(version));

			logger.Trace($"{nameof(GetUserDetails)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

			try
			{
				//id, userAccounts_id, apiVersion, data, lastModified
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					// Only id, data and lastModified are selected; the entity's version and
					// account id come from the arguments, which the WHERE clause already ensures
					// match the row.
					cmd.CommandText = "SELECT id, data, lastModified FROM UserDetails " +
									  "WHERE userAccounts_id = $userAccounts_id AND apiVersion = $apiVersion;";
					cmd.Parameters.AddWithValue("$userAccounts_id", userAccountId);
					cmd.Parameters.AddWithValue("$apiVersion", version.ValueAsString);

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						if (!reader.Read())
						{
							return null;
						}

						long localId = reader.GetInt64(0);
						string decryptedString = Encryption.Decrypt(reader.GetBlobAsByteArray(1));
						var lastModified = Timestamp.FromDB(reader.GetInt64(2));

						var entity = new UserDetailsEntity()
						{
							Version = version,
							LastModified = lastModified,
							LocalId = localId,
							UserAccountId = userAccountId
						};

						// No warning is logged for other versions, unlike in GetSession.
						if (version == ApiVersion.V1)
						{
							entity.DataV1 = Json.Parse<UserDetailsDataV1>(decryptedString);
						}

						return entity;
					}
				}
			}
			catch (JsonException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeUserDetails");

				throw new DataStoreException("Failed to serialize user details to JSON.", ex);
			}
			catch (CryptographicException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");

				throw new DataStoreDecryptionFailedException(
					"Failed to decrypt user details. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
			}
			catch (SQLiteException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadUserDetails");

				// Unlike most commands here, the exception is handed over as a factory. If
				// EnsureIntegrityCheckOrRethrow returns without throwing, control falls through to
				// the final return null, the same result a caller gets when no row exists.
				SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger,
					() => new DataStoreException("Failed to read user details entry from the database.", ex));
			}

			return null;
		}
	}
}
