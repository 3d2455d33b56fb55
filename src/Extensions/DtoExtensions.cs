/*
 * Converts license-server DTOs into client model objects. A license key DTO becomes a LicenseKey
 * that wraps a License built from a LicenseDto, and building that License converts each
 * application configuration and the optional details block. Fields are copied one to one, and
 * nullable DTO values are collapsed to defaults where the model holds a non-null value.
 */
using System;
using Welnodor.WebPortalClient.Api.LicenseServer.Models;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Extensions;

/// <summary>
/// Extension methods for classes that are sourced from Dtos
/// </summary>
public static class DtoExtensions
{
    /// <summary>
    /// This uses the license embedded in the key DTO. If that license is null, the overload it
    /// calls throws ArgumentException.
    /// </summary>
    public static LicenseKey ConvertToLicenseKey(this LicenseKeyDto licenseKeyDto, Int64 accountId)
    {
        return licenseKeyDto.ConvertToLicenseKey(accountId, licenseKeyDto.License);
    }

    public static LicenseKey ConvertToLicenseKey(this LicenseKeyDto licenseKeyDto, Int64 accountId,
        LicenseDto licenseDto)
    {
        // The key is checked before the license, so a DTO missing both reports the missing key.
        if (String.IsNullOrEmpty(licenseKeyDto.Key))
        {
            throw new ArgumentException("Key from license key DTO can't be empty or NULL.", nameof(licenseKeyDto));
        }

        if (licenseDto == null)
        {
            throw new ArgumentException("License DTO can't be NULL.", nameof(licenseKeyDto));
        }

        var licenseKey = new LicenseKey(accountId, licenseKeyDto.Key, licenseDto.ConvertToLicense())
        {
            Comment = licenseKeyDto.Comment,
            Expires = licenseKeyDto.Expires
        };

        return licenseKey;
    }

    public static License ConvertToLicense(this LicenseDto dto)
    {
        // A null IsDynamic becomes false through GetValueOrDefault.
        var license = new License
        {
            SerialNumber = dto.SerialNumber,
            CreatedBy = dto.CreatedBy,
            Owner = dto.Owner,
            Active = dto.Active,
            IssuedAt = dto.IssuedAt,
            NotBefore = dto.NotBefore,
            Expires = dto.Expires,
            MaxLicenseKeys = dto.MaxLicenseKeys,
            MaxLicenseTokens = dto.MaxLicenseTokens,
            TokenInterval = dto.TokenInterval,
            Comment = dto.Comment,
            IsDynamic = dto.IsDynamic.GetValueOrDefault(),
            ProductModeData = dto.ProductModeData
        };

        // Applications are appended one by one to the License's own collection. A null list adds
        // nothing and does not throw.
        if (dto.Applications != null)
        {
            foreach (var applicationDto in dto.Applications)
            {
                license.Applications.Add(applicationDto.ConvertToLicenseApplicationConfiguration());
            }
        }

        // When the DTO has no details block, Details keeps whatever value the new License starts
        // with.
        if (dto.Details != null)
        {
            license.Details = dto.Details.ConvertToLicenseDetails();
        }

        return license;
    }

    public static LicenseApplicationConfiguration ConvertToLicenseApplicationConfiguration(
        this LicenseApplicationConfigurationDto dto)
    {
        var applicationConfiguration = new LicenseApplicationConfiguration
        {
            Name = dto.Name,
            MajorVersion = dto.MajorVersion,
            MinorVersion = dto.MinorVersion,
            MinEngineBuild = dto.MinEngineBuild,
            MaxEngineBuild = dto.MaxEngineBuild,
            BlockedEngineBuilds = dto.BlockedEngineBuilds
        };

        return applicationConfiguration;
    }

    public static LicenseDetails ConvertToLicenseDetails(this LicenseDetailsDto dto)
    {
        // A null CaseOrderBehavior becomes the default of its underlying type through
        // GetValueOrDefault before the cast to the model enum.
        var details = new LicenseDetails
        {
            Modules = dto.Modules,
            Modules64 = dto.Modules64,
            BuildDongleType = dto.BuildDongleType,
            CustomerId = dto.CustomerId,
            Demo = dto.Demo,
            MaintenanceRequired = dto.MaintenanceRequired,
            RegulatoryMarket = dto.RegulatoryMarket,
            ProductMode = dto.ProductMode,
            CaseOrderBehavior = (CaseOrderBehavior)dto.CaseOrderBehavior.GetValueOrDefault()
        };

        return details;
    }
}
