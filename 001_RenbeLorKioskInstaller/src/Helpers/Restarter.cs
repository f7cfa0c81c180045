/*
 * Reboots the machine immediately, since the restart is given a zero-second delay.
 */
using System.Diagnostics;

namespace RenbeLor.KioskInstaller.Helpers
{
    public static class Restarter
    {
        public static void RestartWindows()
        {
            Process.Start("shutdown.exe", "-r -t 0");
        }
    }
}
