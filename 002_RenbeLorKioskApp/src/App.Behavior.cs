/*
 * Starts and runs the kiosk: the constructor builds run data, logging, settings and a websocket
 * connection in a fixed order, then shows the main window. Server messages flow from the websocket
 * event into the IncomingMessage subject, are filtered to a fixed set of types and handled on the
 * dispatcher. Handling changes fullscreen, key blocking or saved settings, or closes the app, and
 * most messages get a success or error reply through SendMessageSafely. A low-level keyboard hook
 * swallows keys from a configured or default list unless RunData disables blocking. New settings
 * are saved, assigned to AppSettings and published on AppSettingsChanged.
 */
namespace RenbeLor.KioskApp
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Interop;
    using ReactiveUI;
    using Microsoft.Extensions.Logging;
    using Microsoft.Win32;
    using EventArgs;
    using Extensions;
    using Helpers;
    using Messages;
    using Models;
    using Providers;
    using Serilog;
    using Serilog.Debugging;
    using ViewModels;
    using KeyEventArgs = System.Windows.Input.KeyEventArgs;

    public partial class App
    {
        private readonly Stopwatch startupStopwatch;

        private AppCommandLineArgs args;
        private ILoggerFactory loggerFactory;
        private static ILogger<App> logger;
        private static WebsocketProvider websocketProvider;
        private SettingsProvider settingsProvider;

        public RunData RunData { get; private set; }
        public static App This => Current as App;

        public ILoggerFactory LoggerFactory
        {
            get => loggerFactory;
        }

        public WebsocketProvider WebsocketProvider
        {
            get => websocketProvider;
        }

        public AppSettings AppSettings { get; set; }
        public ReactiveCommand<Unit, Unit> BlockingCommand { get; private set; }

        private CompositeDisposable appDisposables = new CompositeDisposable();

        /// <summary>
        /// Its initial value is null, so every subscriber first receives null and must filter it
        /// out. Later subscribers also get the latest message again.
        /// </summary>
        public ISubject<MessageWrapper> IncomingMessage { get; } = new BehaviorSubject<MessageWrapper>(null);
        public ISubject<AppSettings> AppSettingsChanged { get; } = new Subject<AppSettings>();


        public App(Stopwatch startupStopwatch)
        {
            this.startupStopwatch = startupStopwatch;

            // Installed first so failures in the later setup steps are caught; the logger is still
            // null here, which is why the handlers use logger?.
            InstallExceptionHandlers();
            // The hook is installed before RunData exists, so HookCallback has to pass keys
            // through while RunData is null.
            CreateKeyboardBlockers();

            InitializeComponent();
            // Without a WPF host package ReactiveUI schedules "main thread" work on the thread
            // pool, so it is pointed at this application's dispatcher.
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(
                new System.Windows.Threading.DispatcherSynchronizationContext(Dispatcher));
            // The order matters: RunData provides the log directory, the settings provider needs
            // RunData and the logger factory, and handlers are subscribed before the websocket
            // connects so early messages are not missed.
            InitializeApp();
            InitializeLogger();
            SetupProviders();
            LoadAppSettings();
            RegisterMessageHandlers();
            ConnectWebsocket();

            var mainViewModel = new MainViewModel(AppSettings);
            MainWindow = new MainWindow(LoggerFactory, mainViewModel);
            MainWindow.Show();

            logger.LogInformation("Kiosk application started");
            startupStopwatch.Stop();
            logger.LogDebug("Application started at: {startupTime}", startupStopwatch.Elapsed);

            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            Exit += OnExit;
        }

        private void OnExit(
            object sender,
            ExitEventArgs e)
        {
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, System.EventArgs e)
        {
            var interopHelper = new WindowInteropHelper(this.MainWindow);
            var currentScreen = Screen.FromHandle(interopHelper.Handle);

            // Setting false then true makes the value change twice, so anything reacting to
            // IsFullscreen runs again for the new screen bounds, even though the final value is
            // unchanged.
            if (RunData.IsFullscreen)
            {
                logger.LogInformation("Display settings changed, {boundary}, viewport: {viewport}", currentScreen.Bounds, currentScreen.WorkingArea);
                RunData.IsFullscreen = false;
                RunData.IsFullscreen = true;
            }
        }

        /// <summary>
        /// Kept in a static field so the delegate given to native code stays reachable and is not
        /// collected while the hook is installed.
        /// </summary>
        private static readonly InterceptKeys.LowLevelKeyboardProc _proc = HookCallback;
        /// <summary>
        /// Handle of the installed hook; HookCallback passes it to CallNextHookEx.
        /// </summary>
        private static IntPtr _hookID = IntPtr.Zero;

        private void CreateKeyboardBlockers()
        {
            _hookID = InterceptKeys.SetHook(_proc);
        }

        private void CreateBlockingCommand()
        {
            BlockingCommand = ReactiveCommand.Create(() =>
            {
                logger.LogInformation("Blocking command called");
            });
        }

        private void RegisterMessageHandlers()
        {
            var allowedMessageTypes = new[]
            {
                "ChangeAppSettings",
                "ClearAppSettings",
                "CloseApplication",
                "KeysBlocking",
                "ChangeFullscreen",
            };

            IncomingMessage
                .Where(x => x.IsNotNull()
                            && allowedMessageTypes.Contains(x.MessageType))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    var messageType = x.MessageType;
                    logger.LogDebug("Handling global message event with id: {messageId} of type: {messageType}",
                        x.MessageId, messageType);

                    try
                    {
                        AppSettings appSettings = null;

                        switch (messageType)
                        {
                            case "ChangeFullscreen":
                                var fullscreenMessage = x.Payload.To<ChangeFullscreenMessage>();
                                RunData.IsFullscreen = fullscreenMessage.Fullscreen;

                                break;
                            case "KeysBlocking":
                                var keysBlockingMessage = x.Payload.To<KeysBlockingMessage>();
                                // The message says whether blocking is enabled and RunData stores
                                // the inverse, so Enabled = false sets KeysBlockingDisabled =
                                // true.
                                RunData.KeysBlockingDisabled = !keysBlockingMessage.Enabled;
                                // Names that do not parse as Keys are dropped, e.g. ["LWin",
                                // "Foo", "Tab"] gives [LWin, Tab]. A null list leaves BlockedKeys
                                // null, and the hook then falls back to Constants.Blocked.Keys.
                                RunData.BlockedKeys =
                                    keysBlockingMessage.BlockedKeys
                                        ?.Select(k => Enum.TryParse(k, out Keys key) ? key : default(Keys?))
                                        .Where(k => k.HasValue).Select(k => k.Value).ToList();

                                break;
                            case "ClearAppSettings":
                                appSettings = settingsProvider.ClearSettings();
                                break;
                            case "ChangeAppSettings":
                                // A payload of another type throws here and ends in the error
                                // reply below. A null payload logs a warning and returns without
                                // any reply.
                                appSettings = (AppSettings) x.Payload;
                                if (appSettings.IsNull())
                                {
                                    logger.LogWarning("Could not parse received app settings");

                                    return;
                                }

                                settingsProvider.SaveSettings(appSettings);
                                break;
                            case "CloseApplication":
                                logger.LogWarning("Received 'close application' message therefore closing it");
                                SendMessageSafely(MessageWrapper.SuccessMessage(x.MessageId));
                                // The success reply is sent before Shutdown, and the handler ends
                                // here, so it is sent once.
                                Shutdown(99);
                                return;
                        }

                        // Reached by every case except CloseApplication and a null
                        // ChangeAppSettings payload. The reply is sent before the new settings are
                        // applied.
                        SendMessageSafely(MessageWrapper.SuccessMessage(x.MessageId));

                        // Fullscreen and key-blocking messages leave appSettings null and stop
                        // here.
                        if (appSettings.IsNull())
                            return;

                        AppSettings = appSettings;

                        appSettings = settingsProvider.SaveSettings(appSettings);
                        // Subscribers receive the object returned by SaveSettings, not the one
                        // just assigned to AppSettings.
                        AppSettingsChanged.OnNext(appSettings);
                    }
                    catch (Exception err)
                    {
                        // Any exception in handling becomes an error reply carrying the message
                        // id, rather than escaping to the dispatcher.
                        var message = $"Failed to process incoming global message with id: {x.MessageId}";
                        logger.LogError(err, "Failed to process incoming global message with id: {messageId}",
                            x.MessageId);
                        SendMessageSafely(
                            MessageWrapper.ErrorMessage(x.MessageId, message, err));
                    }
                })
                .DisposeWith(appDisposables);
        }


        private void InstallExceptionHandlers()
        {
            // Marking faulted tasks as observed stops their exceptions from being raised again
            // when the task is finalized.
            TaskScheduler.UnobservedTaskException += (s, e) => { e.SetObserved(); };

            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) => { logger?.LogError(e.ExceptionObject as Exception, KioskApp.Resources.Texts.UnhandledException); };

            System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += (s, ex) =>
            {
                logger?.LogError(ex.Exception, KioskApp.Resources.Texts.UnhandledException);
                // Marks the UI-thread exception as handled so the kiosk keeps running after it is
                // logged.
                ex.Handled = true;
            };
        }

        private void InitializeApp()
        {
            RunData = new RunData();
            args = new AppCommandLineArgs();

            RunData.InitializeFolders(args.Webview2Directory);
            RunData.InitializeUrls(
                serverUrl: args.ServerUrl
            );

            if (args.Culture.IsNotEmptyString())
            {
                // Applied to the current thread and as the default for new threads, so later
                // threads also format and localize with this culture.
                SetCurrentCulture(args.Culture);
            }
        }

        private void SetCurrentCulture(
            string culture)
        {
            var cultureInfo = new System.Globalization.CultureInfo(culture);

            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        }


        private void InitializeLogger()
        {
            SelfLog.Enable(msg => { });
            SelfLog.Enable(Console.Error);

            var loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .Enrich.WithProperty("Application", "Kiosk App")
                .Enrich.WithEnvironmentName()
                .Enrich.WithMachineName()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss.fff} {Level:u3}] {Message:lj} {NewLine}{Exception}")
                .WriteTo.File($"{RunData.LogsDirectory}\\kiosk-run.log",
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    retainedFileCountLimit: 31,
                    rollingInterval: RollingInterval.Day);


            var logger = loggerConfig.CreateLogger();
            loggerFactory = new LoggerFactory();
            loggerFactory.AddSerilog(logger);
            // Stored in the static field so static code such as HookCallback and the exception
            // handlers can log.
            App.logger = loggerFactory.CreateLogger<App>();
        }

        private void SetupProviders()
        {
            settingsProvider = new SettingsProvider(LoggerFactory, RunData);
        }

        private void LoadAppSettings()
        {
            AppSettings = settingsProvider.GetOrCreateSettings();
        }

        private void ConnectWebsocket()
        {
            logger.LogInformation("Connecting to websocket");
            websocketProvider = new WebsocketProvider(LoggerFactory, RunData);

            // Forwards every websocket message into IncomingMessage. This subscription is made
            // before Connect, so no message can arrive before it exists.
            Observable
                .FromEventPattern<EventHandler<AppMessageEventArgs>, AppMessageEventArgs>(
                    handler => WebsocketProvider.MessageReceived += handler,
                    handler => WebsocketProvider.MessageReceived -= handler)
                .Select(x => x.EventArgs.Message)
                .Subscribe(x =>
                {
                    logger.LogDebug("New message arrived from server: " + x.MessageType);
                    IncomingMessage.OnNext(x);
                })
                .DisposeWith(appDisposables);

            WebsocketProvider.Connect();
        }

        public static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // The hook can fire before the App or its RunData exists, and then every key is passed
            // on.
            if (This.IsNull() || This.RunData.IsNull())
            {
                return InterceptKeys.CallNextHookEx(_hookID, nCode, wParam, lParam);
            }

            // A negative nCode must be passed on without processing, so only non-negative codes
            // are examined.
            if (!This.RunData.KeysBlockingDisabled && nCode >= 0)
            {
                // The first field of the low-level keyboard structure is the virtual-key code,
                // whose numbers match the Keys values.
                var vkCode = (Keys) Marshal.ReadInt32(lParam);
                var blockedKeys = This.RunData.BlockedKeys ?? Constants.Blocked.Keys;

                if (blockedKeys.Contains(vkCode))
                {
                    logger.LogInformation("Blocking pressed key: {pressedKey}", vkCode);
                    // A non-zero return swallows the key. wParam is not checked, so both key-down
                    // and key-up of a blocked key are swallowed.
                    return (IntPtr) 1;
                }
            }

            return InterceptKeys.CallNextHookEx(_hookID, nCode, wParam, lParam);
        }

        public void SendMessageSafely(object data)
        {
            logger.LogTrace("Sending message of type: {messageType}", data.GetType());

            try
            {
                var sent = WebsocketProvider.SendMessage(data);
                switch (sent.ResultType)
                {
                    case OperationResultTypes.Success:
                        logger.LogDebug("Message sent successfully");
                        break;
                    case OperationResultTypes.Fail:
                        logger.LogDebug("Message not sent or otherwise failed");
                        break;
                    default:
                        // An unexpected result type throws, which the catch below logs as
                        // critical, so callers never see an exception from sending.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Could not send data to server");
            }
        }

        public void SendSuccess(string messageId)
        {
            SendMessageSafely(MessageWrapper.SuccessMessage(messageId));
        }

        public void SendError(
            string messageId,
            string message,
            Exception ex)
        {
            SendMessageSafely(MessageWrapper.ErrorMessage(messageId, message, ex));
        }
    }
}
