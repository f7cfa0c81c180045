/*
 * Names the message kinds as string constants. Each value comes from nameof, so it equals its own
 * identifier (RefreshBrowser is "RefreshBrowser"). A constant can be renamed safely only if every
 * sender of that string changes with it.
 */
namespace RenbeLor.KioskApp.Constants
{
    public static class MessageTypes
    {
        public const string ClearAppSettings = nameof(ClearAppSettings);
        public const string ChangeAppSettings = nameof(ChangeAppSettings);
        public const string RefreshBrowser = nameof(RefreshBrowser);
        public const string ChangeUrl = nameof(ChangeUrl);
        public const string SwitchToBrowser = nameof(SwitchToBrowser);
        public const string RestartBrowser = nameof(RestartBrowser);
        public const string CloseApplication = nameof(CloseApplication);
        public const string KeysBlocking = nameof(KeysBlocking);
        public const string ChangeFullscreen = nameof(ChangeFullscreen);
        public const string Success = nameof(Success);
        public const string Error = nameof(Error);
    }
}
