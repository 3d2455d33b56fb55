/*
 * Reads every row of the LicenseKeys table and returns the entities built from them, leaving out
 * rows for which GetLicenseKey.CreateEntityFromReader returns null. JSON, cryptographic and SQLite
 * failures during the read are each logged as a statistics usage event and rethrown as data-store
 * exceptions. SQLite failures also run SQLiteDatabase.EnsureIntegrityCheck on the connection
 * first.
 */
using System.Collections.Generic;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
	internal static class GetLicenseKeyList
	{
		public static IReadOnlyList<LicenseKeyEntity> Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger)
		{
			Verify.EnsureArgumentNotNull(connection, nameof(connection));
			Verify.EnsureArgumentNotNull(logger, nameof(logger));

			logger.Trace("GetLicenseKeyList");

			try
			{
				//id, userAccounts_id, key, lastModified, data
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					// Every row is handed to GetLicenseKey.CreateEntityFromReader in this column
					// order. There is no WHERE clause, so an empty table yields an empty list.
					cmd.CommandText = "SELECT id, userAccounts_id, key, lastModified, data " +
									  "FROM LicenseKeys ";
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						List<LicenseKeyEntity> result = new List<LicenseKeyEntity>();
						while (reader.Read())
						{
							LicenseKeyEntity licenseKeyEntity = GetLicenseKey.CreateEntityFromReader(reader, logger);
							
							if (licenseKeyEntity != null)
							{
								result.Add(licenseKeyEntity);
							}
						}

						return result;
					}
				}
			}
			catch (JsonException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeLicenseKeyData");

				throw new DataStoreException("Failed to deserialize license key data.", ex);
			}
			catch (CryptographicException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");

				// HResult is formatted as hexadecimal, and a negative value prints as its 32-bit
				// two's complement: for example, -1 becomes FFFFFFFF.
				throw new DataStoreDecryptionFailedException("Failed to decrypt license key data. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
			}
			catch (SQLiteException ex)
			{
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadLicenseKey");

				SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

				throw new DataStoreException("Failed to read a license key entry.", ex);
			}
		}
	}
}
