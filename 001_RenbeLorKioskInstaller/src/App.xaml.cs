/*
 * Builds the application-wide logging at start-up and exposes it through the static This accessor.
 * Every log entry goes through one shared ILoggerFactory, both to a daily rolling file under logs
 * and to the replaying LogStream subject. The constructor sets up logging before anything logs,
 * then points ReactiveUI's main-thread scheduler at the WPF dispatcher. SetupType is shared state
 * that the view models read and write to choose which page list is in use.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Serilog;
using Serilog.Core;
using Serilog.Enrichers;
using Serilog.Events;
using RenbeLor.KioskInstaller.Constants;
using RenbeLor.KioskInstaller.Loggers;
using Application = System.Windows.Application;

namespace RenbeLor.KioskInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private ILoggerFactory loggerFactory;
        private ILogger<App> logger;
        /// <summary>
        /// Null when Application.Current is not an App, so callers rely on this application's own
        /// instance being current.
        /// </summary>
        public static App This => Current as App;
        public ILoggerFactory LoggerFactory => loggerFactory;
        public SetupTypes SetupType { get; set; }
        /// <summary>
        /// A ReplaySubject hands every entry logged so far to each new subscriber, so a view that
        /// subscribes late still sees the start-up messages.
        /// </summary>
        public ISubject<string> LogStream { get; private set; } = new ReplaySubject<string>();

        public App()
        {
            InitializeLogger();
            // Without a WPF host package ReactiveUI schedules "main thread" work on the thread
            // pool, so it is pointed at this application's dispatcher.
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(new DispatcherSynchronizationContext(Dispatcher));
            logger.LogInformation("Application starting");
        }

        private void InitializeLogger()
        {
            // Serilog adds the date to run.log for each day's file and keeps the 31 newest files.
            // The size cap is 1 GiB (1 × 1024³ = 1,073,741,824 bytes), after which Serilog stops
            // writing to that day's file. The path is relative to the working directory, which is
            // also where the open-log command looks.
            var loggerConfiguration = new Serilog.LoggerConfiguration()
                .MinimumLevel.Verbose()
                .Enrich.WithProperty("Application", "DesktopAgent-client")
                .Enrich.With(new MachineNameEnricher(), new EnvironmentUserNameEnricher())
                .WriteTo.File(
                    path: "logs\\run.log",
                    shared: false,
                    rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                    restrictedToMinimumLevel: LogEventLevel.Verbose
                );
            var loggerInstance = loggerConfiguration.CreateLogger();
            loggerFactory = new LoggerFactory();

            // LogStream is already set here because property initialisers run before the
            // constructor body.
            loggerFactory.AddProvider(
                new StreamLoggerProvider(
                    new StreamLoggerConfig
                    {
                        MinLogLevel = LogLevel.Trace,
                        Stream = LogStream
                    }
                )
            );
            // With dispose: false, the Serilog logger stays alive when the factory is disposed.
            loggerFactory.AddSerilog(loggerInstance, dispose: false);
            logger = loggerFactory.CreateLogger<App>();
        }
    }
}
