namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to configure the native browser window behavior
    /// </summary>
    public sealed class BrowserConfig
    {
        /// <summary>
        /// Local file path for main Webview2 folder
        /// </summary>
        public string BrowserExecutableFolder { get; set; }
        /// <summary>
        /// Local user data file path for a given <see cref="BrowserExecutableFolder">Webview2 folder</see>
        /// </summary>
        public string UserDataFolder { get; set; }
        /// <summary>
        /// Enables the context menu (right click menu) on the webview
        /// </summary>
        public bool IsContextMenuEnabled { get; set; }
        /// <summary>
        /// Enables browser dev tool window (allows code inspection)
        /// </summary>
        public bool IsDevToolsEnabled { get; set; }

        public void Validate()
        {
        }
    }
}
