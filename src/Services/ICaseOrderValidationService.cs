/*
 * Declares the contract for checking and approving open case orders, with a settable timeout
 * period and a query for a validation report.
 */
using Welnodor.WebPortalClient.Models;
using System;
using System.Threading;

namespace Welnodor.WebPortalClient.Services
{
    public interface ICaseOrderValidationService
    {
        ICaseOrderService CaseOrderService { get; }
        TimeSpan CaseOrderTimeoutValidationPeriod { get; set; }

        /// <summary>
        /// The status comes back synchronously, while the result handler is passed this service and
        /// the out flag reports whether a new request was issued.
        /// </summary>
        CaseOrderValidationStatus UpdateAndApproveOpenCaseOrder(OpenCaseOrder caseOrder, CaseOrderValidationContext context, Action<ICaseOrderValidationService> resultHandler, CancellationToken cancellationToken, out bool didSendNewRequest);

        CaseOrderValidationReport GetOpenCaseOrderValidationReport();
    }
}
