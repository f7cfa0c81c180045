/*
 * Lets a message state which browser, Primary or Secondary, it targets.
 */
using RenbeLor.KioskApp.Constants;

namespace RenbeLor.KioskApp.Interfaces
{
    public interface IBrowserBasedMessage
    {
        BrowserTypes Browser { get; }
    }
}
