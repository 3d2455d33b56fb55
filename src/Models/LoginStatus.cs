/*
 * An internal login result with a maintenance case, and a public error cause with the same split.
 */
namespace Welnodor.WebPortalClient.Models
{
    internal enum LoginStatus
    {
        Success,
        Maintenance,
        Error
    }
}

namespace Welnodor.WebPortalClient
{
    public enum LoginErrorCause
    {
        MaintenanceMode,
        Error
    }
}
