using System;
using System.Linq;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Extensions;

/// <summary>
/// Extension methods for the <see cref="LicenseKey"/> class
/// </summary>
public static class LicenseKeyExtensions
{
    /// <summary>
    /// Determines whether this license key is applicable for the given software license context.
    /// </summary>
    /// <param name="licenseKey">The license key.</param>
    /// <param name="context">The software license context.</param>
    /// <param name="nowUtcCorrectedByServerTime">(Optional) The current time in UTC, calculated based on the server time. This value is used to determine whether the license key has expired.</param>
    /// <returns>True if this license key is applicable; false otherwise.</returns>
    public static bool IsApplicable(this LicenseKey licenseKey, SoftwareLicenseContext context, DateTimeOffset? nowUtcCorrectedByServerTime = default)
    {
        // The checks run in this order and the first failing one decides. Expiry is only evaluated
        // once mode, customer and application data have passed.
        if (context == null)
        {
            return false;
        }

        // the license key does not support the requested product mode
        if (!String.Equals(licenseKey.License.Details.ProductMode, context.ProductMode))
        {
            return false;
        }

        // the license key is not valid for the requested customer id
        if (context.ApplicationCID.HasValue)
        {
            if (!context.ApplicationCID.Equals(licenseKey.License.Details.CustomerId))
            {
                return false;
            }
        }

        // if we don't have an application name or version there shouldn't be a valid match
        if (String.IsNullOrEmpty(context.ApplicationName) || context.ApplicationVersion == null)
        {
            return false;
        }

        // Check that the license key has not expired
        if (licenseKey.IsExpired(nowUtcCorrectedByServerTime))
        {
            return false;
        }

        // Check that the license key supports this application and version
        var applicationName = context.ApplicationName;
        var applicationVersion = context.ApplicationVersion;
        // A missing engine build counts as 0. It then fails any configuration whose MinEngineBuild
        // is above 0.
        var engineBuild = context.EngineBuild.GetValueOrDefault();

        // Only Major and Minor are compared, so version 3.2.7 matches a 3.2 entry. Only the first
        // matching entry is used.
        var licenseApplicationConfiguration =
            licenseKey.License.Applications.FirstOrDefault(app => String.Equals(app.Name, applicationName) &&
                                                                  app.MajorVersion == applicationVersion.Major &&
                                                                  app.MinorVersion == applicationVersion.Minor);

        if (licenseApplicationConfiguration == null)
        {
            return false;
        }

        // Both bounds are inclusive. With Min 100 and Max 200, build 200 passes and build 201
        // fails.
        if (engineBuild < licenseApplicationConfiguration.MinEngineBuild ||
            engineBuild > licenseApplicationConfiguration.MaxEngineBuild)
        {
            return false;
        }

        return true;
    }
}
