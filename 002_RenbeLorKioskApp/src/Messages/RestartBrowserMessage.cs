using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.Interfaces;

namespace RenbeLor.KioskApp.Messages
{
    /// <summary>
    /// ChromiumArgs, when given, replace the settings' arguments for the new browser.
    /// </summary>
    public class RestartBrowserMessage : IBrowserBasedMessage
    {
        public BrowserTypes Browser { get; set; }

        public string ChromiumArgs { get; set; }
    }
}
