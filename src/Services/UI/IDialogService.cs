/*
 * Declares an internal dialog for choosing a license key. The license and time-evaluation services
 * are passed in on each call, not held by the dialog service.
 */
using Welnodor.WebPortalClient.Time;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services.UI
{
    internal interface IDialogService
    {
        Task<SelectLicenseKeyDialogResult> ShowSelectLicenseKeyDialogAsync(ILicenseService licenseService, ISystemTimeEvaluationService systemTimeEvaluationService, SelectLicenseKeyDialogOptions options, CancellationToken cancellationToken);
    }
}
