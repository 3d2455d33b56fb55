/*
 * Provides argument guards that throw ArgumentNullException for a null reference, or
 * ArgumentException when a stated condition is false.
 */
using System;
using System.Runtime.CompilerServices;

namespace Welnodor.WebPortalClient.Internal
{
    internal static class Verify
    {
        /// <summary>
        /// CallerArgumentExpression fills in name from the caller's argument text. For example,
        /// EnsureArgumentNotNull(config) reports the name as config.
        /// </summary>
        public static void EnsureArgumentNotNull<T>(T value, [CallerArgumentExpression(nameof(value))] String name = null) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(name, name + " must not be null.");
            }
        }

        public static void EnsureArgument(Boolean condition, String name, String message)
        {
            if (!condition)
            {
                throw new ArgumentException(message, name);
            }
        }
    }
}
