/*
 * Tracks one validation of a case order: the order, its context, status, result or exception, and
 * a one-shot handler for the outcome. Each new instance takes the next id from a shared counter,
 * so only the most recently created instance reports itself as current. Expiry is measured from
 * creation time, and whether approval is mandatory comes from the context's behavior flags and a
 * mask fixed at construction.
 */
using System;
using System.Threading;

namespace Welnodor.WebPortalClient.Models
{
    internal sealed class CaseOrderValidationData<TCaseOrder> where TCaseOrder : CaseOrder
    {
        /// <summary>
        /// Static fields of a generic class are separate for each TCaseOrder, so each order type
        /// keeps its own counter. It is only changed by the atomic increment in the constructor.
        /// </summary>
        private static ulong _currentOperationId = 0;

        private readonly ulong _operationId;
        private readonly DateTime _startTime;
        private readonly CaseOrderBehavior _caseOrderBehaviorMask; 
        
        private Action<Services.ICaseOrderValidationService> _resultHandler;

        public CaseOrderValidationStatus ValidationStatus { get; set; } = CaseOrderValidationStatus.Idle;
        public CaseOrderValidationContext Context { get; }
        public TCaseOrder CaseOrder { get; }
        public CaseOrderResult CaseOrderResult { get; set; }
        public Exception Exception { get; set; }
        public bool IsCurrentOperation => _operationId == Interlocked.Read(ref _currentOperationId);
        public bool IsUnread { get; set; } = true;

        public bool IsExpired
        {
            get
            {
                // With no context the timeout is null, so the comparison below is false and the
                // instance never expires. A context without a timeout gets one minute.
                var operationTimeout = Context != null
                    ? Context.OperationTimeout ?? TimeSpan.FromMinutes(1.0)
                    : (TimeSpan?)null;
                var passedTime = DateTime.UtcNow - _startTime;
                // Only pending validations expire. With a one-minute timeout, a pending instance
                // created 90 seconds ago is expired, but a finished one is not.
                return passedTime >= operationTimeout && ValidationStatus == CaseOrderValidationStatus.Pending;
            }
        }

        public bool IsApprovalMandatory
        {
            get
            {
                if (Context == null)
                {
                    return false;
                }
                
                var flags = Context.CaseOrderBehavior;
                return GetIsApprovalMandatory(flags, _caseOrderBehaviorMask);
            }
        }

        public CaseOrderValidationData(
            TCaseOrder caseOrder, 
            CaseOrderValidationContext context, 
            Action<Services.ICaseOrderValidationService> resultHandler,
            CaseOrderBehavior caseOrderBehaviorMask)
        {
            _startTime = DateTime.UtcNow;
            _resultHandler = resultHandler;
            _operationId = Interlocked.Increment(ref _currentOperationId);
            _caseOrderBehaviorMask = caseOrderBehaviorMask;

            CaseOrder = caseOrder;
            Context = context;
        }

        /// <summary>
        /// Gets the current case order ID from either the result or the original case order.
        /// </summary>
        /// <returns>The case order ID or null if not available.</returns>
        public string GetCaseOrderId()
        {
            return CaseOrderResult?.OrderId ?? CaseOrder?.CaseInfo?.OrderId;
        }

        /// <summary>
        /// Invokes the result handler once and sets it to null to prevent duplicate invocations.
        /// </summary>
        public void InvokeResultHandlerOnce(Services.ICaseOrderValidationService caseOrderValidationService)
        {
            // The atomic swap hands the handler to only the first caller, even when calls run
            // concurrently. Later calls get null and do nothing.
            var handler = Interlocked.Exchange(ref _resultHandler, null);
            handler?.Invoke(caseOrderValidationService);
        }

        internal static bool GetIsApprovalMandatory(CaseOrderBehavior flags, CaseOrderBehavior mask)
        {
            // True only when every bit of the mask is also set in flags. Mask 011 with flags 111
            // gives true; with flags 001 it gives false. An empty mask always gives true.
            return (flags & mask) == mask;
        }
    }
}
