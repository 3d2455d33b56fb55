/*
 * Describes one cloud operation with its id, whether it is allowed or hidden, and an expected
 * duration. Only the constructor assigns these values.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public class CloudOperationInfo
    {
        public CloudOperationInfo(string operationId, bool isAllowed, bool isHidden, int expectedDuration)
        {
            // An empty id is also rejected, with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(operationId)) throw new ArgumentNullException(nameof(operationId));

            OperationId = operationId;
            IsAllowed = isAllowed;
            IsHidden = isHidden;
            ExpectedDuration = expectedDuration;
        }

        public string OperationId { get; private set; }
        public bool IsAllowed { get; private set; }
        public bool IsHidden { get; private set; }

        public int ExpectedDuration { get; private set; }
    }
}
