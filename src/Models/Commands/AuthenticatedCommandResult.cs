/*
 * Adds session and login flags for commands that need an authenticated user, and counts those
 * flags in the success check.
 */
namespace Welnodor.WebPortalClient.Models.Commands
{
    public class AuthenticatedCommandResult : CommandResult
    {
        public AuthenticatedCommandResult() { }

        public AuthenticatedCommandResult(AuthenticatedCommandResult result)
            : base(result)
        {
            UserLoginRequired = result.UserLoginRequired;
            SessionExpired = result.SessionExpired;
            SessionTerminationRequested = result.SessionTerminationRequested;
            SessionTerminationInProgress = result.SessionTerminationInProgress;
            SessionTerminationMessage = result.SessionTerminationMessage;
        }

        public bool UserLoginRequired { get; set; }

        public bool SessionExpired { get; set; }

        public bool SessionTerminationRequested { get; set; }

        public bool SessionTerminationInProgress { get; set; }

        public string SessionTerminationMessage { get; set; }

        /// <summary>
        /// Any one of the four session flags fails the result even when there is no exception or
        /// error message. SessionTerminationMessage has no effect on success.
        /// </summary>
        public override bool IsSuccess()
        {
            return base.IsSuccess() && !UserLoginRequired && !SessionExpired && !SessionTerminationRequested && !SessionTerminationInProgress;
        }

        /// <summary>
        /// Returning the derived type keeps these flags when the copy is held as a plain
        /// CommandResult.
        /// </summary>
        public override CommandResult Copy()
        {
            return new AuthenticatedCommandResult(this);
        }
    }
}
