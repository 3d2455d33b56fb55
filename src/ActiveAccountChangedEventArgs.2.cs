using System;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient
{    
    /// <summary>
    /// Contains the data for the <see cref="IClient.ActiveAccountChanged"/> event.
    /// </summary>
    public sealed class ActiveAccountChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Either account may be null: old when no account was active before, new when no account
        /// is active after.
        /// </summary>
        internal ActiveAccountChangedEventArgs(IAccount oldActiveAccount, IAccount newActiveAccount)
        {
            OldActiveAccount = oldActiveAccount;
            NewActiveAccount = newActiveAccount;
        }

        /// <summary>
        /// Gets the account that was active before the change.
        /// </summary>
        public IAccount OldActiveAccount { get; }

        /// <summary>
        /// Gets the account that is currently the active account.
        /// </summary>
        public IAccount NewActiveAccount { get; }
    }
}
