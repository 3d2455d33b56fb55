/*
 * Tracks approval of one open case order at a time. Each request replaces the single current
 * validation record under a lock, sends the order to the case order service, and a continuation
 * writes the result back into that record. Asking again for an order the comparer deems equal to
 * the current one returns the stored status without a new request. A one-shot timer, armed after
 * each send, marks a still-pending record as timed out once it reports expiry, and otherwise
 * re-arms itself.
 */
using DentalConfig;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    public sealed class CaseOrderValidationService : ICaseOrderValidationService
    {
        private readonly ICaseOrderService _caseOrderService;
        /// <summary>
        /// Created disabled, and each arming is a single shot, so repeated checks happen only
        /// because the callback re-arms it.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Decides whether an incoming order matches the current one and so needs no new server
        /// request.
        /// </summary>
        private readonly IEqualityComparer<CaseOrder> _caseOrderComparer = new CaseOrderEqualityComparer();
        /// <summary>
        /// Guards every read and replacement of _currentOpenCaseOrder.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Starts with no case order, so the first approval request always goes to the server.
        /// </summary>
        private CaseOrderValidationData<OpenCaseOrder> _currentOpenCaseOrder = new CaseOrderValidationData<OpenCaseOrder>(null, null, null, CaseOrderBehavior.None);

        /// <summary>
        /// Read each time the timer is armed, so a change applies from the next arming; with the
        /// default, a check runs 30 seconds after a request is sent.
        /// </summary>
        public TimeSpan CaseOrderTimeoutValidationPeriod { get; set; } = TimeSpan.FromSeconds(30);

        public ICaseOrderService CaseOrderService => _caseOrderService;

        internal CaseOrderValidationService(ICaseOrderService caseOrderService)
        {
            _caseOrderService = caseOrderService ?? throw new ArgumentNullException(nameof(caseOrderService));
            // Both due time and period are infinite, so the timer stays idle until
            // ScheduleCaseOrderTimeoutValidation arms it.
            _timer = new Timer(OnCaseOrderTimeoutValidation, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void OnCaseOrderTimeoutValidation(object state)
        {
            // Reads the record under the lock but inspects it afterwards; the same record object
            // is shared with the result continuation.
            var currentCaseOrderData = GetCurrentOpenCaseOrderDataAtomic();
            // Only a still-pending check can time out; Approved, Denied or Exception results are
            // never overwritten here.
            if (currentCaseOrderData.ValidationStatus == CaseOrderValidationStatus.Pending && currentCaseOrderData.IsExpired)
            {
                UpdateStatus(currentCaseOrderData, CaseOrderValidationStatus.Timeout);
            }
            else
            {
                // Re-arms for another period whenever the record is not both pending and expired,
                // including after it has settled, so checking continues until the timer is
                // disposed.
                ScheduleCaseOrderTimeoutValidation(CaseOrderTimeoutValidationPeriod);
            }
        }

        private void ScheduleCaseOrderTimeoutValidation(TimeSpan span)
        {
            try
            {
                // The infinite period makes this a one-shot, and calling it again replaces any
                // pending due time.
                _timer.Change(span, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // Intentionally Empty: do nothing in case timer is disposed
            }
        }

        /// <summary>
        /// Used for timeouts: sets only the status, leaves result and exception untouched, and
        /// always calls InvokeResultHandlerOnce.
        /// </summary>
        private void UpdateStatus<T>(CaseOrderValidationData<T> data, CaseOrderValidationStatus status) where T : CaseOrder
        {
            ErrorReporting.AddSessionEvent($"WebPortalClient.CaseOrderValidationService.ApproveCaseOrder UpdateStatus (CaseOrderId={data.CaseOrder}, Status={status})");
            data.ValidationStatus = status;

            data.InvokeResultHandlerOnce(this);
        }

        /// <summary>
        /// Records status, result and exception together, then calls the handler only when asked;
        /// callers pass false for cancellation and for synchronous send failures.
        /// </summary>
        private void UpdateStatus<T>(CaseOrderValidationData<T> data, CaseOrderValidationStatus status, CaseOrderResult result, Exception ex, bool invokeResultHandler) where T : CaseOrder
        {
            var trailer = ex != null ? ", Error=" + ex.Message : String.Empty;

            data.ValidationStatus = status;
            data.CaseOrderResult = result;
            data.Exception = ex;

            ErrorReporting.AddSessionEvent($"WebPortalClient.CaseOrderValidationService.ApproveCaseOrder UpdateStatus (CaseOrderId={data.GetCaseOrderId()}, Status={status}{trailer})");
            
            if (invokeResultHandler)
            {
                data?.InvokeResultHandlerOnce(this);
            }
        }

        private void OnHandleOpenCaseResult(Task<CaseOrderResult> task, CaseOrderValidationData<OpenCaseOrder> openCaseOrderData)
        {
            // A record that a newer request has already replaced no longer counts as the current
            // operation, so its late response is dropped here.
            if (!openCaseOrderData.IsCurrentOperation)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.CaseOrderValidationService.ApproveCaseOrder UpdateStatusSkipped (Reason=The operation ids do not match indicating an outdated response.)");
                return; // Indicates that this result is outdated. It is not necessary to update the status.
            }

            if (task.IsFaulted)
            {
                UpdateStatus(openCaseOrderData, CaseOrderValidationStatus.Exception, null, task.Exception, true);
            }
            else if (task.IsCanceled)
            {
                // Cancellation is recorded without calling the result handler.
                UpdateStatus(openCaseOrderData, CaseOrderValidationStatus.Canceled, null, null, false);
            }
            else if (task.IsCompleted)
            {
                CaseOrderResult caseOrderResult = task.Result;
                CaseOrderValidationStatus caseOrderValidationStatus = caseOrderResult.IsApproved ? CaseOrderValidationStatus.Approved : CaseOrderValidationStatus.Denied;
                UpdateStatus(openCaseOrderData, caseOrderValidationStatus, caseOrderResult, null, true);
            }
        }

        /// <summary>
        /// Returns true when there is no current order or the comparer finds the new one different;
        /// its only caller holds _sync while calling it.
        /// </summary>
        private bool IsNewServerApprovalRequiredUnsafe(OpenCaseOrder caseOrder)
        {
            var currentCaseOrderData = _currentOpenCaseOrder;
            if (currentCaseOrderData.CaseOrder == null)
            {
                return true;
            }

            return !_caseOrderComparer.Equals(currentCaseOrderData.CaseOrder, caseOrder);
        }

        private CaseOrderValidationStatus UpdateAndApproveOpenCaseOrder(ICaseOrderService caseOrderService, OpenCaseOrder caseOrder, CaseOrderValidationContext context, Action<ICaseOrderValidationService> resultHandler, CancellationToken cancellationToken, out bool didSendNewRequest)
        {
            CaseOrderValidationData<OpenCaseOrder> openCaseOrderData;

            // Compare and replace share one lock, so two concurrent callers with the same new
            // order cannot both send it: the second sees the first one's record as equal.
            lock (_sync)
            {
                didSendNewRequest = IsNewServerApprovalRequiredUnsafe(caseOrder);
                if (didSendNewRequest)
                {
                    _currentOpenCaseOrder = new CaseOrderValidationData<OpenCaseOrder>(caseOrder, context, resultHandler, CaseOrderBehavior.MandatoryOnOpen) { ValidationStatus = CaseOrderValidationStatus.Pending };
                }
                else
                {
                    // Same order as before: no request is sent, the timer is not re-armed, and
                    // whatever status is stored is returned.
                    return _currentOpenCaseOrder.ValidationStatus;
                }

                openCaseOrderData = _currentOpenCaseOrder;
            }

            try
            {
                // Only the behavior from the caller's context is forwarded to the service.
                var caseOrderContext = new CaseOrderContext { CaseOrderBehavior = context.CaseOrderBehavior };

                caseOrderService.OpenCaseAsync(caseOrder, caseOrderContext, cancellationToken)
                    .ContinueWith(task => OnHandleOpenCaseResult(task, openCaseOrderData), cancellationToken)
                    .ConfigureAwait(false); // We need to continue the task in our OnHandleOpenCaseResult, because the result handler of the UI library may be blocking while waiting.

                ErrorReporting.AddSessionEvent($"WebPortalClient.CaseOrderValidationService.ApproveCaseOrder OpenCase (CaseOrderId={openCaseOrderData.GetCaseOrderId()})");
            }
            catch (Exception ex)
            {
                // A synchronous failure marks the record without calling the handler and is
                // rethrown to the caller, so the timer is not armed.
                UpdateStatus(openCaseOrderData, CaseOrderValidationStatus.Exception, null, ex, false);
                throw;
            }
            
            ScheduleCaseOrderTimeoutValidation(CaseOrderTimeoutValidationPeriod);
            // Usually Pending, but may already be a final status if the continuation ran before
            // this line.
            return openCaseOrderData.ValidationStatus;
        }

        /// <summary>
        /// Captures the current record once; the report's callback clears IsUnread on that captured
        /// record even if a newer one has replaced it.
        /// </summary>
        private CaseOrderValidationReport GetOpenCaseOrderValidationReport()
        {
            var caseOrderData = GetCurrentOpenCaseOrderDataAtomic();
            return new CaseOrderValidationReport(() => caseOrderData.IsUnread = false)
            {
                Status = caseOrderData.ValidationStatus,
                Exception = caseOrderData.Exception,
                CaseOrderId = caseOrderData.GetCaseOrderId(),
                CaseOrderResult = caseOrderData.CaseOrderResult,
                CaseOrderBehavior = caseOrderData.Context?.CaseOrderBehavior ?? CaseOrderBehavior.None,
                IsApprovalMandatory = caseOrderData.IsApprovalMandatory,
                IsUnread = caseOrderData.IsUnread
            };
        }

        private CaseOrderValidationData<OpenCaseOrder> GetCurrentOpenCaseOrderDataAtomic()
        {
            lock (_sync)
            {
                return _currentOpenCaseOrder;
            }
        }

        #region ICaseOrderValidationService

        CaseOrderValidationStatus ICaseOrderValidationService.UpdateAndApproveOpenCaseOrder(OpenCaseOrder caseOrder, CaseOrderValidationContext context, Action<ICaseOrderValidationService> resultHandler, CancellationToken cancellationToken, out bool didSendNewRequest)
        {
            // Uses the service given to the constructor.
            return UpdateAndApproveOpenCaseOrder(_caseOrderService, caseOrder, context, resultHandler, cancellationToken, out didSendNewRequest);
        }

        CaseOrderValidationReport ICaseOrderValidationService.GetOpenCaseOrderValidationReport()
        {
            return GetOpenCaseOrderValidationReport();
        }

        #endregion
    }
}
