namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class allows setting some properties of the Microsoft Edge WebView runtime.
    /// For more details, see the Microsoft Edge documentation.
    /// </summary>
    public sealed class BrowserConfig
    {
        /// <summary>
        /// The location of the embedded browser.
        /// If not set, a default path is used.
        /// </summary>
        public string BrowserExecutableFolder { get; set; }
        
        /// <summary>
        /// The location of the data folder for the client.
        /// </summary>
        public string UserDataFolder { get; set; }

        /// <summary>
        /// Denotes whether the browser allows the default context menu.
        /// Disabled by default.
        /// </summary>
        public bool IsContextMenuEnabled { get; set; }
        
        /// <summary>
        /// Denotes whether the browser allows the browser developer tools.
        /// Disabled by default.
        /// </summary>
        public bool IsDevToolsEnabled { get; set; }
        
        /// <summary>
        /// Validates the properties of this runtime configuration. Currently no checks are performed.
        /// </summary>
        public void Validate()
        {
            
        }
    }
}
