/*
 * Holds the application's name as one shared string constant.
 */
namespace RenbeLor.KioskApp.Constants
{
    public static class CommonConstants
    {
        public const string AppName = "RenbeLor.KioskApp";
    }
}
