/*
 * Result of a session refresh, holding the session and whether a token refresh was needed and went
 * through.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class RefreshSessionResult : AuthenticatedCommandResult
    {
        public RefreshSessionResult() { }

        /// <summary>
        /// Builds a fresh result without the base copy constructor. Passing an exception makes the
        /// base success check fail.
        /// </summary>
        public RefreshSessionResult(Session session, bool refreshRequired, bool tokenRefreshRequestSucceeded = false, bool tokenValidationSucceeded = false, Exception exception = null)
        {
            Session = session;
            RefreshRequired = refreshRequired;
            TokenRefreshRequestSucceeded = tokenRefreshRequestSucceeded;
            TokenValidationSucceeded = tokenValidationSucceeded;
            Exception = exception;
        }

        /// <summary>
        /// Copies the four session-specific fields after the authenticated copy.
        /// </summary>
        public RefreshSessionResult(RefreshSessionResult result) : base(result)
        {
            Session = result.Session;
            RefreshRequired = result.RefreshRequired;
            TokenRefreshRequestSucceeded = result.TokenRefreshRequestSucceeded;
            TokenValidationSucceeded = result.TokenValidationSucceeded;
        }

        #region Properties

        public Session Session { get; set; }

        public bool RefreshRequired { get; set; }

        public bool TokenRefreshRequestSucceeded { get; set; }

        public bool TokenValidationSucceeded { get; set; }

        #endregion

        #region Overrides

        /// <summary>
        /// Success needs a session. When a refresh was required, both the refresh request and token
        /// validation must also have succeeded. For example, RefreshRequired true with the request
        /// succeeded but validation failed gives false.
        /// </summary>
        public override bool IsSuccess()
        {
            return base.IsSuccess() && Session != null && (!RefreshRequired || (RefreshRequired && TokenRefreshRequestSucceeded && TokenValidationSucceeded));
        }

        public override CommandResult Copy()
        {
            return new RefreshSessionResult(this);
        }

        #endregion
    }
}
