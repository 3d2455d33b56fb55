/*
 * Log priorities, ordered from Trace (0) through Error (4).
 */
namespace Welnodor.WebPortalClient
{
    public enum Priority
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }
}
