using System;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using RenbeLor.KioskApp.Helpers;
using RenbeLor.KioskApp.Providers;
using RenbeLor.KioskApp.ViewModels;
using Xunit;

namespace RenbeLorKiosk.Tests
{
    /// <summary>
    /// RunData keeps its files in the user's local application data; here that is pointed at a
    /// fresh folder (XDG_DATA_HOME on Linux) for each test.
    /// </summary>
    public class SettingsAndRunDataTests
    {
        private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;
        private readonly RunData runData = new RunData();
        private readonly SettingsProvider settingsProvider;

        public SettingsAndRunDataTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            runData.InitializeFolders("/opt/webview2");
            settingsProvider = new SettingsProvider(NullLoggerFactory.Instance, runData);
        }

        [Fact]
        public void CommandLine_SetsServerEndpointAndFolders()
        {
            var args = new AppCommandLineArgs(new[] { "--culture", "de-DE", "--server-url", "ws://localhost:9000/" });
            runData.InitializeUrls(serverUrl: args.ServerUrl);

            Assert.Equal("ws://localhost:9000/", runData.Urls.WebsocketEndpoint);
            Assert.Equal("de-DE", args.Culture);
            Assert.Null(args.Webview2Directory);
            Assert.Equal(AppCommandLineArgs.DefaultServerUrl, new AppCommandLineArgs(new string[0]).ServerUrl);

            var appDirectory = Path.Combine(dataHome, "RenbeLor.KioskApp");
            Assert.True(Directory.Exists(runData.LogsDirectory));
            Assert.StartsWith(appDirectory, runData.LogsDirectory);
            Assert.Equal(Path.Combine(appDirectory, "settings.json"), runData.SettingsFile);
            Assert.NotEqual(runData.PrimaryBrowserDataDirectory, runData.SecondaryBrowserDataDirectory);
            Assert.Equal("/opt/webview2", runData.WebView2Directory);
        }

        [Fact]
        public void SavedSettings_AreLoaded_AndClearWritesDefaults()
        {
            var settings = settingsProvider.GetOrCreateSettings();
            settings.DefaultUrl = "http://kiosk.test";
            settings.Controls.RefreshButtonVisible = true;
            settingsProvider.SaveSettings(settings);

            var loaded = settingsProvider.GetOrCreateSettings();
            Assert.Equal("http://kiosk.test", loaded.DefaultUrl);
            Assert.True(loaded.Controls.RefreshButtonVisible);

            settingsProvider.ClearSettings();
            AssertDefaults(settingsProvider.GetOrCreateSettings());
        }

        [Fact]
        public void UnreadableSettingsFile_FallsBackToDefaults()
        {
            File.WriteAllText(runData.SettingsFile, "{ this is not json");

            AssertDefaults(settingsProvider.GetOrCreateSettings());
            // The defaults replace the unreadable file.
            Assert.Contains("\"DefaultUrl\": \"http://localhost:3000\"", File.ReadAllText(runData.SettingsFile));
        }

        private static void AssertDefaults(AppSettings settings)
        {
            Assert.Equal("http://localhost:3000", settings.DefaultUrl);
            Assert.False(settings.Controls.UrlFieldVisible);
            Assert.False(settings.Controls.RefreshButtonVisible);
            Assert.Equal("/opt/webview2", settings.WebView2Options.BinDirectory);
        }
    }
}
