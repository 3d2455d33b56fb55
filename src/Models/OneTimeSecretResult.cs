/*
 * Result of fetching a one-time secret by UUID, with optional creation and expiry times. It
 * succeeds only when the base checks pass and a secret is present.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public class OneTimeSecretResult<TSecretObject> : Result
    {
        public OneTimeSecretResult(string uuid)
        {
            Uuid = uuid;
        }

        public string Uuid { get; set; }

        public TSecretObject Secret { get; set; }

        public DateTimeOffset? ExpiresAt { get; set; }

        public DateTimeOffset? CreatedAt { get; set; }

        public override bool IsSuccess()
        {
            return base.IsSuccess() && Secret != null;
        }
    }
}
