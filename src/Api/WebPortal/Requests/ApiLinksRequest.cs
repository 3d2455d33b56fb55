using System;

using System.Diagnostics.CodeAnalysis;




namespace Welnodor.WebPortalClient.Api.WebPortal.Requests

{
    /// <summary>

    /// Requests the API links from the DWP.

    /// In that context the DWP just serves as a registry/discovery mechanism.

    /// </summary>

    [SuppressMessage("ReSharper", "InconsistentNaming")]

    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]

    [SuppressMessage("ReSharper", "UnusedMember.Local")]

    internal class ApiLinksRequest

    {

        /// <summary>

        /// Initializes a new instance of the <see cref="ApiLinksRequest"/> class.

        /// </summary>

        /// <param name="clientId">The web portal client identifier.</param>

        /// <param name="clientVersion">The web portal client version.</param>

        /// <param name="clientApiVersion">The web portal version used by this client.</param>

        /// <param name="applicationName">The name of the product this client is embedded into.</param>

        /// <param name="applicationVersion">The version of the product this client is embedded into.</param>

        /// <param name="vendorProductName">The name of the vendor of the product this client is embedded into.</param>

        /// <param name="applicationCID">The CID of the application this client is embedded into.</param>

        /// <param name="applicationBranch">The branch of the application this client is embedded into.</param>

        /// <param name="engineBuild">Build of the Exo engine deployment</param>

        public ApiLinksRequest(

            string clientId,

            string clientVersion,

            ApiVersion clientApiVersion,

            string applicationName,

            Version applicationVersion,

            string vendorProductName,

            int applicationCID,

            string applicationBranch,

            int engineBuild)

        {

            if (string.IsNullOrEmpty(clientId))

                throw new ArgumentNullException(nameof(clientId));

            if (string.IsNullOrEmpty(applicationName))

                throw new ArgumentNullException(nameof(applicationName));

            if (string.IsNullOrEmpty(vendorProductName))

                throw new ArgumentNullException(nameof(vendorProductName));



            this.ClientId = clientId;

            this.ClientVersion = clientVersion ?? throw new ArgumentNullException(nameof(clientVersion));

            this.ClientApiVersion = clientApiVersion ?? throw new ArgumentNullException(nameof(clientApiVersion));

            this.ApplicationName = applicationName;

            this.ApplicationVersion = applicationVersion ?? throw new ArgumentNullException(nameof(applicationVersion));

            this.VendorProductName = vendorProductName;

            this.ApplicationCID = applicationCID;

            this.ApplicationBranch = applicationBranch;

            this.EngineBuild = engineBuild;

        }



        public string ClientId { get; }

        public string ClientVersion { get; }

        public ApiVersion ClientApiVersion { get; }

        public string ApplicationName { get; }

        public Version ApplicationVersion { get; }

        public string VendorProductName { get; }

        public int ApplicationCID { get; }

        public string ApplicationBranch { get; }

        public int EngineBuild { get; }

    }

}
