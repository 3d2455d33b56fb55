/*
 * Wraps a 64-bit tick count behind an interface, so the source can be replaced.
 */
namespace Welnodor.WebPortalClient.Shared.Time
{
    internal interface IEnvironmentTickCount
    {
        long GetTickCount64();
    }
}
