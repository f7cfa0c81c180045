using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.Interfaces;

namespace RenbeLor.KioskApp.Messages
{
    public class ChangeUrlMessage : IBrowserBasedMessage
    {
        public BrowserTypes Browser { get; set; }

        public string NewUrl { get; set; }
    }
}
