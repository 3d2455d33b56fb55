namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines settings used to configure account settings
    /// </summary>
    public class AccountSettingsConfiguration
    {
        /// <summary>
        /// Constructor,
        /// called when deserializing this object
        /// </summary>
        public AccountSettingsConfiguration()
        {
            // Every permission starts as true. A deserializer then overwrites only the properties
            // present in its input, so absent ones stay enabled.
            ApplyDefaultConfiguration();
        }

        /// <summary>
        /// True if the user is allowed to manipulate the profile of the accounts
        /// </summary>
        public bool CanOpenProfile { get; set; }
        /// <summary>
        /// True if the user is allowed to logout of a certain account
        /// </summary>
        public bool CanLogout { get; set; }
        /// <summary>
        /// True if the user is allowed to switch between accounts
        /// </summary>
        public bool CanSwitchToOtherAccounts { get; set; }
        /// <summary>
        /// True if the user is allowed to add other accounts
        /// </summary>
        public bool CanAddAccounts { get; set; }
        /// <summary>
        /// True if the user is allowed to open the account selection window
        /// </summary>
        public bool CanOpenAccountSelectionWindow { get; set; }

        /// <summary>
        /// Disables the ability to manage accounts to the user
        /// </summary>
        public void ApplySingleSignOnConfiguration()
        {
            // This sets every flag to false, and ApplyDefaultConfiguration sets them all back to
            // true. A new permission must be added to both methods to keep them symmetric.
            CanOpenProfile = false;
            CanLogout = false;
            CanSwitchToOtherAccounts = false;
            CanAddAccounts = false;
            CanOpenAccountSelectionWindow = false;
        }

        /// <summary>
        /// Enables the normal handling of accounts to the user
        /// </summary>
        public void ApplyDefaultConfiguration()
        {
            CanOpenProfile = true;
            CanLogout = true;
            CanSwitchToOtherAccounts = true;
            CanAddAccounts = true;
            CanOpenAccountSelectionWindow = true;
        }
    }
}
