/*
 * Defines the outcome states of case order validation and the contract of the service that opens a
 * case.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Welnodor.WebPortalClient.Api.WebPortal.Models;
using Welnodor.WebPortalClient.Exceptions;

namespace Welnodor.WebPortalClient
{
    public enum CaseOrderValidationStatus
    {
        Approved,
        Pending,
        Timeout,
        Canceled,
        Exception,
        Denied,
        Idle
    }
}

namespace Welnodor.WebPortalClient.Services
{
    public interface ICaseOrderService
    {
        /// <summary>
        /// Opens a case from an OpenCaseOrder and a CaseOrderContext and yields a CaseOrderResult;
        /// the token lets the caller cancel the operation.
        /// </summary>
        Task<Models.CaseOrderResult> OpenCaseAsync(Models.OpenCaseOrder request, CaseOrderContext caseOrderContext, CancellationToken cancellationToken);
    }
}
