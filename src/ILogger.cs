/*
 * Logging sink whose priority check can be made before Write is called with a message.
 */
using System.Runtime.CompilerServices;

namespace Welnodor.WebPortalClient
{
    public interface ILogger
    {
        bool IsPriorityEnabled(Priority priority);
        void Write(Priority priority, string message);
    }
}
