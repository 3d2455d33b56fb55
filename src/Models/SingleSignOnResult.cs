/*
 * Single sign-on outcome that counts as successful only if the base result succeeds, the user is
 * logged in and neither the missing-session nor the expired-session flag is set.
 */
namespace Welnodor.WebPortalClient.Models
{
    public class SingleSignOnResult : Result
    {
        public bool IsLoggedIn { get; set; }
        public bool ExistingSessionNotFound { get; set; }

        public bool ExistingSessionAlreadyExpired { get; set; }

        public override bool IsSuccess()
        {
            return base.IsSuccess() && IsLoggedIn && !ExistingSessionNotFound && !ExistingSessionAlreadyExpired;
        }
    }
}
