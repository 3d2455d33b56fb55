using System;
using System.Linq;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.ActiveLicenseKeyChanged"/>
    /// </summary>
    public class ActiveSoftwareLicenseKeyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>        
        public ActiveSoftwareLicenseKeyChangedEventArgs(long clientId,             
            long accountId,  
            long? oldLicenseKeyId,
            string oldLicenseKey,
            long? newLicenseKeyId, 
            string newLicenseKey, 
            string newLicenseToken)
        {
            // Ids, keys and the token are stored as given. HasNewActiveLicenseKey is true only
            // when the new id has a value and both the new key and token are non-empty. For
            // example, id 7 with a key but an empty token gives false.
            ClientId = clientId;
            AccountId = accountId;
            OldLicenseKeyId = oldLicenseKeyId;
            OldLicenseKey = oldLicenseKey;
            NewLicenseKeyId = newLicenseKeyId;
            NewLicenseKey = newLicenseKey;
            NewLicenseToken = newLicenseToken;
        }

        /// <summary>
        /// Client id
        /// </summary> 
        public long ClientId { get; }

        /// <summary>
        /// AccountId
        /// </summary>
        public long AccountId { get; }

        /// <summary>
        /// Id of the old license key
        /// </summary>
        public long? OldLicenseKeyId { get; }

        /// <summary>
        /// Old license key
        /// </summary>
        public string OldLicenseKey { get; }

        /// <summary>
        /// Id of the new license key
        /// </summary>
        public long? NewLicenseKeyId { get; }

        /// <summary>
        /// New license key
        /// </summary>
        public string NewLicenseKey { get; }

        /// <summary>
        /// New license token
        /// </summary>
        public string NewLicenseToken { get; }

        /// <summary>
        /// True if there's a new license key (and license token)
        /// </summary>
        public bool HasNewActiveLicenseKey => NewLicenseKeyId.HasValue && !string.IsNullOrEmpty(NewLicenseKey) && !string.IsNullOrEmpty(NewLicenseToken);
    }
}
