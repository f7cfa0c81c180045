using System;
using System.Collections.Generic;
using System.Linq;

namespace RenbeLor.KioskApp.Helpers
{
    /// <summary>
    /// Reads "--name value" pairs from the command line: --server-url (the control server's
    /// websocket address), --webview2-directory and --culture. Other arguments are ignored.
    /// </summary>
    public class AppCommandLineArgs
    {
        public const string DefaultServerUrl = "ws://localhost:8181/";

        /// <summary>
        /// Without args the process's own command line is read.
        /// </summary>
        public AppCommandLineArgs(string[] args = null)
        {
            args = args ?? Environment.GetCommandLineArgs().Skip(1).ToArray();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    values[args[i]] = args[i + 1];
                }
            }

            ServerUrl = values.TryGetValue("--server-url", out var serverUrl) ? serverUrl : DefaultServerUrl;
            Webview2Directory = values.TryGetValue("--webview2-directory", out var webview2Directory) ? webview2Directory : null;
            Culture = values.TryGetValue("--culture", out var culture) ? culture : null;
        }

        public string ServerUrl { get; }

        public string Webview2Directory { get; }

        public string Culture { get; }
    }
}
