/*
 * Settings for where WebView2 binaries live and which Chromium arguments to pass.
 */
namespace RenbeLor.KioskApp.ViewModels
{
    public class WebView2Options
    {
        public string BinDirectory { get; set; }
        public string ChromiumArgs { get; set; }
    }
}
