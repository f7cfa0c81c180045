using System.Security.Principal;

namespace RenbeLor.KioskInstaller.Helpers
{
    public static class SecurityHelper
    {
        public static bool IsRunningAsAdministrator()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
