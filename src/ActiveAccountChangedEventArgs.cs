using System;

using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.ActiveAccountChanged"/>
    /// </summary>
    public sealed class ActiveAccountChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="clientId">Client id</param>
        /// <param name="oldActiveAccount">Old active account (Maybe null)</param>
        /// <param name="newActiveAccount">New active account (Maybe null)</param>
        internal ActiveAccountChangedEventArgs(long clientId, IAccount oldActiveAccount, IAccount newActiveAccount)
        {
            // Either account may be null, so handlers must check both. Nothing here ensures that
            // the old and new accounts differ.
            ClientId = clientId;
            OldActiveAccount = oldActiveAccount;
            NewActiveAccount = newActiveAccount;
        }

        /// <summary>
        /// Client id
        /// </summary>
        public long ClientId { get; }
        /// <summary>
        /// Old active account (Maybe null)
        /// </summary>
        public IAccount OldActiveAccount { get; }
        /// <summary>
        /// New active account (Maybe null)
        /// </summary>
        public IAccount NewActiveAccount { get; }
    }
}
