using System;

namespace Welnodor.WebPortalClient.Models
{
    /// <summary>
    /// Represents the API resources.
    /// </summary>
    public class ApiResources
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApiResources"/> class.
        /// </summary>
        /// <param name="version">The API version.</param>
        /// <param name="links">The API links.</param>
        /// <param name="linksSignature">The links signature.</param>
        /// <exception cref="ArgumentNullException">A required argument is null or empty.</exception>
        public ApiResources(ApiVersion version, ApiLinks links, string linksSignature)
        {
            // The signature is checked before the other arguments, so it is reported first. An
            // empty string is rejected too.
            if (string.IsNullOrEmpty(linksSignature))
            {
                throw new ArgumentNullException(nameof(linksSignature));
            }

            Version = version ?? throw new ArgumentNullException(nameof(version));
            // Links may be ApiLinks.Empty but not null. Links and LinksSignature have public
            // setters, so later assignments skip these checks.
            Links = links ?? throw new ArgumentNullException(nameof(links));
            LinksSignature = linksSignature;
        }


        /// <summary>
        /// Gets the API version.
        /// </summary>
        /// <value>The API version.</value>
        public ApiVersion Version { get; private set; }

        /// <summary>
        /// Gets the API links.
        /// </summary>
        public ApiLinks Links { get; set; }

        /// <summary>
        /// Gets the signature of the API links.
        /// </summary>
        /// <value>Signature of api links.</value>
        public string LinksSignature { get; set; }

        /// <summary>
        /// Gets the last modified date and time from the server if available.
        /// </summary>
        public DateTimeOffset? LastModified { get; set; }
    }
}
