/*
 * Entry point: turns on startup JIT profiling in a "profile" folder beside the executable, then
 * starts a stopwatch and runs the App. Profiling errors are ignored so they never stop the kiosk
 * from starting.
 */
namespace RenbeLor.KioskApp
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime;

    public static class Bootstrapper
    {
        [STAThread]
        public static void Main()
        {
            try
            {
                var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\profile";

                Directory.CreateDirectory(location);
                ProfileOptimization.SetProfileRoot(location);
                // The profile is recorded during this run and used by later runs to compile
                // startup methods in the background.
                ProfileOptimization.StartProfile("startup.profile");
            }
            catch
            {
            }

            // Started before App construction so the logged startup time covers the whole
            // constructor.
            var startupStopwatch = Stopwatch.StartNew();
            var application = new App(startupStopwatch);
            application.Run();
        }
    }
}
