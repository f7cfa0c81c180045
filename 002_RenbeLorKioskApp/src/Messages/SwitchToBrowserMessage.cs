using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.Interfaces;

namespace RenbeLor.KioskApp.Messages
{
    public class SwitchToBrowserMessage : IBrowserBasedMessage
    {
        public BrowserTypes Browser { get; set; }
    }
}
