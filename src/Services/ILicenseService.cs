/*
 * Declares a disposable license service. Async calls request a software license, activate a key
 * string for an account and fetch keys, with an optional timeout. Synchronous members look up,
 * add, update and remove keys by account id or key id. Others schedule a license evaluation and
 * ask whether one is running or scheduled.
 */
using Welnodor.WebPortalClient.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    public interface ILicenseService : IDisposable
    {
        Task<SoftwareLicenseResult> RequestSoftwareLicenseAsync(SoftwareLicenseContext context, SoftwareLicenseOptions options, CancellationToken cancellationToken);

        /// <summary>
        /// A null requestTimeout, the default, means the caller sets no timeout of its own.
        /// </summary>
        Task<LicenseKey> ActivateSoftwareLicenseKeyAsync(string key, Account account, CancellationToken cancellationToken, TimeSpan? requestTimeout = default);

        Task<IReadOnlyList<LicenseKey>> FetchLicenseKeysAsync(Account account, SoftwareLicenseContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = default);

        bool IsRequestSoftwareLicenseOperationRunning();

        /// <summary>
        /// The trigger tells the implementation why the key is being removed. The bool reports the
        /// outcome.
        /// </summary>
        bool RemoveLicenseKey(LicenseKey licenseKey, RemoveSoftwareLicenseKeyTrigger trigger);

        bool RemoveLicenseKeysForAccount(long accountId);

        IReadOnlyList<LicenseKey> GetAllLicenseKeysForAccount(long accountId);

        /// <summary>
        /// The context is optional and defaults to null, so callers may ask for keys by account
        /// alone.
        /// </summary>
        IEnumerable<LicenseKey> GetApplicableLicenseKeys(long accountId, SoftwareLicenseContext context = null);

        LicenseKey GetLicenseKey(long id);

        bool TryGetSoftwareLicenseContext(long accountId, out SoftwareLicenseContext context);

        /// <summary>
        /// No active-key-changed notification is requested unless notifyActiveKeyChangedEvent is
        /// set to true.
        /// </summary>
        bool AddOrUpdateActiveLicenseKey(long accountId, SoftwareLicenseContext context, LicenseKey licenseKey, bool notifyActiveKeyChangedEvent = false);

        LicenseKey GetActiveLicenseKey(long accountId);

        /// <summary>
        /// This overload narrows the lookup of the no-context overload above by a license context.
        /// </summary>
        LicenseKey GetActiveLicenseKey(long accountId, SoftwareLicenseContext context);

        bool ScheduleLicenseEvaluation();

        bool IsLicenseEvaluationRunningOrScheduledToRun();
    }
}
