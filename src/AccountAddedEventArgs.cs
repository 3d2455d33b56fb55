using System;

using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.AccountAdded"/>
    /// </summary>
    public sealed class AccountAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="clientId">Client id</param>
        /// <param name="account">The added account</param>
        internal AccountAddedEventArgs(long clientId, IAccount account)
        {
            // Values are stored as passed. The constructor is internal, so only this library
            // builds these arguments, and neither argument is checked for null.
            ClientId = clientId;
            Account = account;
        }

        /// <summary>
        /// Client id
        /// </summary>
        public long ClientId { get; }
        /// <summary>
        /// The added account
        /// </summary>
        public IAccount Account { get; }
    }
}
