/*
 * Result of a session token refresh attempt. It records whether a refresh was needed and whether
 * the request and the validation of the new token succeeded.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public class RefreshTokenResult : Result
    {
        public RefreshTokenResult(
            Session session,
            bool refreshRequired,
            bool tokenRefreshRequestSucceeded = false,
            bool tokenValidationSucceeded = false,
            Exception exception = null)
        {
            Session = session;
            RefreshRequired = refreshRequired;
            TokenRefreshRequestSucceeded = tokenRefreshRequestSucceeded;
            TokenValidationSucceeded = tokenValidationSucceeded;
            Exception = exception;
        }

        public Session Session { get; set; }
        public bool RefreshRequired { get; set; }
        public bool TokenRefreshRequestSucceeded { get; set; }
        public bool TokenValidationSucceeded { get; set; }

        public override bool IsSuccess()
        {
            // A session is needed in every case. When a refresh was required, the request and the
            // validation must both have succeeded. For example, RefreshRequired false with both
            // flags false still succeeds.
            return base.IsSuccess() && Session != null &&
                   (!RefreshRequired || (RefreshRequired && TokenRefreshRequestSucceeded && TokenValidationSucceeded));
        }
    }
}
