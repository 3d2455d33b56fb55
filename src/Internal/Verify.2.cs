using System;

namespace Welnodor.WebPortalClient.Internal
{
    /// <summary>
    /// Provides fluent validation on arguments to methods.
    /// </summary>
    internal static class Verify
    {
        /// <summary>
        /// Ensures that a <see langword="null"/> value was not passed to the argument.
        /// </summary>
        /// <remarks>
        /// Used for checking parameters of type other than string.
        /// </remarks>
        /// <typeparam name="T">Type of the argument to check.</typeparam>
        /// <param name="value">Argument value to check.</param>
        /// <param name="name">Name of the argument.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="value"/> is <see langword="null"/>.
        /// </exception>
        public static void EnsureArgumentNotNull<T>(T value, string name) where T : class
        {
            if (value == null)
            {
                // The argument name is passed both as the parameter name and in the message text.
                throw new ArgumentNullException(name, name + " must not be null.");
            }
        }

        /// <summary>
        /// Validates an argument against the specified condition.
        /// </summary>
        /// <param name="condition">
        /// The true or false condition on which the argument is valid.
        /// </param>
        /// <param name="name">Name of the argument being checked.</param>
        /// <param name="message">The message to report if the argument is invalid.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="condition"/> is <see langword="false"/>.
        /// </exception>
        public static void EnsureArgument(bool condition, string name, string message)
        {
            if (!condition)
            {
                throw new ArgumentException(message, name);
            }
        }
    }
}
