using System;

namespace Welnodor.WebPortalClient.Services
{
    internal static class ExceptionExtensions
    {
        /// <summary>
        /// Returns the first exception of type T in the inner-exception chain, or null.
        /// </summary>
        public static T FindInnerExceptionOfType<T>(this Exception exception) where T : Exception
        {
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is T match)
                {
                    return match;
                }
            }

            return null;
        }
    }
}
