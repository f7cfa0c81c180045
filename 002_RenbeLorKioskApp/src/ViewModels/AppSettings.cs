/*
 * Settings object serialized to JSON, with change notifications on each property. The nested
 * options start as new instances, so a new or partly filled settings object has non-null Controls
 * and WebView2Options.
 */
namespace RenbeLor.KioskApp.ViewModels
{
    using Newtonsoft.Json;
    using ReactiveUI;

    [JsonObject]
    public class AppSettings : ReactiveObject
    {
        private string defaultUrl;
        
        public string DefaultUrl
        {
            get => defaultUrl;
            // Raises a property change only when the new value differs.
            set => this.RaiseAndSetIfChanged(ref defaultUrl, value);
        }

        private ControlsSettings controls = new ControlsSettings();

        public ControlsSettings Controls
        {
            get => controls;
            set => this.RaiseAndSetIfChanged(ref controls, value);
        }

        private WebView2Options webView2Options = new WebView2Options();

        public WebView2Options WebView2Options
        {
            get => webView2Options;
            set => this.RaiseAndSetIfChanged(ref webView2Options, value);
        }

        public override string ToString()
        {
            // WebView2Options is not included in this text.
            return $"Controls: {Controls}, Default url: {DefaultUrl}";
        }
    }
}
