namespace Welnodor.WebPortalClient.Api.WebPortal.Responses
{
    /// <summary>
    /// The logout reply carries nothing the client reads.
    /// </summary>
    sealed class LogoutResponse
    {
    }
}
