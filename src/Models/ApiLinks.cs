using System;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient.Models
{
    /// <summary>
    /// Represents the API links.
    /// </summary>
    public class ApiLinks
    {
        /// <summary>
        /// Holds the caller's dictionary by reference. GetAllLinks returns this same instance, not
        /// a copy.
        /// </summary>
        private readonly Dictionary<string, string> _links;

        private ApiLinks(Dictionary<string, string> links)
        {
            _links = links;
            // The default keeps LegalDocuments non-null for Empty and for null input, where the
            // initializer does not replace it.
            LegalDocuments = new LegalDocumentLinks();
        }

        /// <summary>
        /// Gets the API base URL.
        /// </summary>
        public Uri ApiBase { get; set; }


        /// <summary>
        /// Gets the API documentation URL.
        /// </summary>
        public Uri ApiDoc { get; set; }


        /// <summary>
        /// Gets the user details URL.
        /// </summary>
        public Uri UserDetails { get; set; }

        /// <summary>
        /// Gets the refresh token URL.
        /// </summary>
        public Uri RefreshToken { get; set; }

        /// <summary>
        /// Gets the logout URL.
        /// </summary>
        public Uri Logout { get; set; }

        /// <summary>
        /// Gets the application info URL.
        /// </summary>
        public Uri AppInfo { get; set; }

        /// <summary>
        /// Gets the cloud operations URL.
        /// </summary>
        public Uri CloudOperations { get; set; }

        /// <summary>
        /// Gets the cloud operation status URL.
        /// </summary>
        public Uri CloudOperationStatus { get; set; }

        /// <summary>
        /// Gets the legal document links.
        /// </summary>
        public ILegalDocumentLinks LegalDocuments { get; set; }

        /// <summary>
        /// Gets the API discovery URL.
        /// </summary>
        public Uri ApiDiscovery { get; set; }


        /// <summary>
        /// Gets the SSO URL.
        /// </summary>
        public Uri SingleSignOn { get; set; }

        /// <summary>
        /// Gets the secrets URL.
        /// </summary>
        public Uri Secrets { get; set; }

        /// <summary>
        /// Gets the total user credits URL.
        /// </summary>
        public Uri TotalCredits { get; set; }

        /// <summary>
        /// Gets the dictionary with all links.
        /// </summary>
        /// <returns>Returns the link with name and its corresponding Uri.</returns>
        public Dictionary<string, string> GetAllLinks()
        {
            return _links;
        }

        /// <summary>
        /// Creates the API links from the specified dictionary.
        /// </summary>
        /// <param name="links">The links.</param>
        /// <returns>API links.</returns>
        public static ApiLinks CreateFromLinks(Dictionary<string, string> links)
        {
            // Captures links, so it must only be called after the null check below.
            Uri GetUriOrDefault(string name)
            {
                string uriString;
                if (!links.TryGetValue(name, out uriString))
                {
                    // NOTE Returning null keeps the client compatible when links are missing,
                    // because the property is only set if available.
                    return null;
                }

                // Each present value must be an absolute, well-formed URI. Otherwise the Uri
                // constructor throws and the whole CreateFromLinks call fails, not just this link.
                return new Uri(uriString);
            }


            // ensure
            if (links == null)
            {
                // Null input gives a new empty instance, not the shared Empty instance.
                return new ApiLinks(new Dictionary<string, string>());
            }

            // build
            return new ApiLinks(links)
            {
                // api base
                ApiBase = GetUriOrDefault("apiBase"),

                // api doc
                ApiDoc = GetUriOrDefault("apiDoc"),

                // user
                UserDetails = GetUriOrDefault("userDetails"),

                // session
                RefreshToken = GetUriOrDefault("refreshToken"),
                Logout = GetUriOrDefault("logout"),

                // cloud
                AppInfo = GetUriOrDefault("appInfo"),
                CloudOperations = GetUriOrDefault("requestCloudOperation"),
                CloudOperationStatus = GetUriOrDefault("cloudOperationStatus"),

                // docs
                LegalDocuments = new LegalDocumentLinks()
                {
                    TruSmilePhotoPrivacyNotice = GetUriOrDefault("privacyNoticeTruSmilePhoto"),
                    TruSmilePhotoTermsAndConditions = GetUriOrDefault("termsAndConditionsTruSmilePhoto"),
                    TruSmileVideoPrivacyNotice = GetUriOrDefault("privacyNoticeTruSmileVideo"),
                    TruSmileVideoTermsAndConditions = GetUriOrDefault("termsAndConditionsTruSmileVideo"),
                    CrownGenerationPrivacyNotice = GetUriOrDefault("privacyNoticeCrownGeneration"),
                    CrownGenerationTermsAndConditions = GetUriOrDefault("termsAndConditionsCrownGeneration"),
                },

                // links
                ApiDiscovery = GetUriOrDefault("links"),

                // sso
                SingleSignOn = GetUriOrDefault("ssoSession"),

                // secrets
                Secrets = GetUriOrDefault("secrets"),

                // credits
                TotalCredits = GetUriOrDefault("totalUserCredits")
            };
        }


        /// <summary>
        /// Represents no links api links.
        /// </summary>
        public static ApiLinks Empty { get; } = new ApiLinks(new Dictionary<string, string>());
    }
}
