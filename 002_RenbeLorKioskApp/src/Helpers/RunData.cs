using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ReactiveUI;
using RenbeLor.KioskApp.Constants;

namespace RenbeLor.KioskApp.Helpers
{
    /// <summary>
    /// What the kiosk works with while it runs: its folders and server address, set once at
    /// start, and the window and keyboard state that server messages change.
    /// </summary>
    public class RunData : ReactiveObject
    {
        private bool isFullscreen = true;

        public bool IsFullscreen
        {
            get => isFullscreen;
            set => this.RaiseAndSetIfChanged(ref isFullscreen, value);
        }

        public bool KeysBlockingDisabled { get; set; }

        /// <summary>
        /// Null means the hook blocks Constants.Blocked.Keys.
        /// </summary>
        public List<Keys> BlockedKeys { get; set; }

        public string WebView2Directory { get; private set; }

        public string LogsDirectory { get; private set; }

        public string SettingsFile { get; private set; }

        public string PrimaryBrowserDataDirectory { get; private set; }

        public string SecondaryBrowserDataDirectory { get; private set; }

        public Urls Urls { get; private set; }

        /// <summary>
        /// Everything the kiosk writes lives in the user's local application data, under the
        /// application's name. webview2Directory is the WebView2 runtime to use, or null for the
        /// installed one.
        /// </summary>
        public void InitializeFolders(string webview2Directory)
        {
            var dataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CommonConstants.AppName);

            WebView2Directory = webview2Directory;
            LogsDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "logs")).FullName;
            SettingsFile = Path.Combine(dataDirectory, "settings.json");
            PrimaryBrowserDataDirectory = Path.Combine(dataDirectory, "primary-browser");
            SecondaryBrowserDataDirectory = Path.Combine(dataDirectory, "secondary-browser");
        }

        public void InitializeUrls(string serverUrl)
        {
            Urls = new Urls { WebsocketEndpoint = serverUrl };
        }
    }

    public class Urls
    {
        /// <summary>
        /// The control server's websocket address, such as ws://localhost:8181/.
        /// </summary>
        public string WebsocketEndpoint { get; set; }
    }
}
