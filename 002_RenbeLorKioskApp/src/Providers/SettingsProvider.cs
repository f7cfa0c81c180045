/*
 * Loads, saves and resets the kiosk settings, which are kept as a JSON file at the path given by
 * RunData. Reading falls back to a newly written default set when the file is missing or cannot be
 * parsed. Saving writes indented UTF-8 JSON and only logs failures, returning the settings either
 * way.
 */
using System;
using System.IO;
using System.Text;
using RenbeLor.KioskApp.Helpers;
using RenbeLor.KioskApp.Models;
using RenbeLor.KioskApp.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace RenbeLor.KioskApp.Providers
{
    public class SettingsProvider : BaseProvider
    {
        private readonly RunData runData;

        public SettingsProvider(ILoggerFactory loggerFactory, RunData runData) : base(loggerFactory, typeof(SettingsProvider))
        {
            this.runData = runData;
            log.LogTrace("Creating Settings provider");
        }

        public AppSettings GetOrCreateSettings()
        {
            log.LogDebug("Looking up for settings file: {settingsFile}", runData.SettingsFile);
            // A missing file and a file that fails to parse both reach ClearSettings below, which
            // also overwrites the unreadable file with defaults.
            if (File.Exists(runData.SettingsFile))
            {
                try
                {
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(runData.SettingsFile));
                } 
                catch (Exception ex)
                {
                    log.LogCritical(ex, "Could not parse settings file: {settingsFile}", runData.SettingsFile);
                }
            }

            return ClearSettings();
        }

        /// <summary>
        /// Returns the same instance it was given, whether or not the write succeeded.
        /// </summary>
        public AppSettings SaveSettings(AppSettings settings)
        {
            log.LogDebug("Saving settings to file: {settingsFile}", runData.SettingsFile);
            try
            {
                // Null properties are written out explicitly instead of being left out of the
                // JSON.
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented, new JsonSerializerSettings{NullValueHandling = NullValueHandling.Include});

                File.WriteAllText(
                    runData.SettingsFile,
                    json,
                    Encoding.UTF8
                );
            }
            catch (Exception ex)
            {
                log.LogCritical(ex, "Could not save settings to file: {settingsFile}", runData.SettingsFile);
            }

            return settings;
        }

        /// <summary>
        /// Replaces whatever is on disk with the defaults and returns that default instance.
        /// </summary>
        public AppSettings ClearSettings()
        {
            var settings = PrepareDefaultSettings();
            this.SaveSettings(settings);

            return settings;
        }

        private AppSettings PrepareDefaultSettings()
        {
            // The nested initializers for Controls and WebView2Options set properties on the
            // objects AppSettings already holds in those members. They do not create new objects.
            // The defaults hide every navigation control and set the start page to a local server
            // on port 3000.
            return new AppSettings
            {
                Controls =
                {
                    UrlFieldVisible = false,
                    UrlFieldEditable = false,
                    BackButtonVisible = false,
                    ForwardButtonVisible = false,
                    RefreshButtonVisible = false
                },
                WebView2Options =
                {
                    BinDirectory = this.runData.WebView2Directory
                },
                DefaultUrl = "http://localhost:3000"
            };
        }
    }
}
