using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Model for input params to validate a case and a case order
    /// </summary>
    /// <remarks>
    /// <paramref name="CaseOrderBehavior"/>
    /// Behavior to be exercised when validating or abandoning a case or a case order
    /// <paramref name="OperationTimeout"/>
    /// <strong>NOTE:</strong> will not be serialized/deserialized <br/>
    /// Timeout to wait before cancelling the command
    /// </remarks>
    public class CaseOrderValidationContext
    {
        /// <summary>
        /// Behavior to be exercised when validating or abandoning a case or a case order
        /// </summary>
        public CaseOrderBehavior CaseOrderBehavior { get; set; }
        /// <summary>
        /// <strong>NOTE:</strong> will not be serialized/deserialized <br/>
        /// Timeout to wait before cancelling the command
        /// </summary>
        public TimeSpan? OperationTimeout { get; set; }
    }
}
