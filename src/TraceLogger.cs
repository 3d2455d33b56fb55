/*
 * Sends each enabled, formatted log message to the System.Diagnostics.Trace listeners, ignoring
 * the priority once filtering is done.
 */
using System.Diagnostics;

namespace Welnodor.WebPortalClient
{
    public sealed class TraceLogger : Logger
    {
        public TraceLogger(params Priority[] priorities) :
            base(priorities)
        {
        }

        protected override void WriteCore(Priority priority, string message)
        {
            Trace.WriteLine(message);
        }
    }
}
