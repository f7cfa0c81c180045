/*
 * Names the two browser instances, each with its own data directory.
 */
namespace RenbeLor.KioskApp.Constants
{
    public enum BrowserTypes
    {
        Primary,
        Secondary
    }
}
