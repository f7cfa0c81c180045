/*
 * Wraps one WPF WebView2 browser as a ReactiveObject: it builds the browser, locks down its
 * settings and navigates it to each url pushed through the urlChange stream. The constructor
 * subscribes first; CreateControlAsync must then be called to build the Chromium environment and
 * the control. When the core finishes initializing, its event applies the settings and sets
 * Initialized, which releases any url already waiting. Navigation events keep CanGoBack,
 * CanGoForward and FirstPageLoaded current and publish each finished page on NavigationComplete.
 * Failures are logged and published on Errors instead of thrown, except for an unknown browser
 * type; Clean detaches handlers, ends the subscription and disposes the control.
 */
using System;
using System.Drawing;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ReactiveUI;
using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.Extensions;
using RenbeLor.KioskApp.Helpers;
using RenbeLor.KioskApp.Messages;
using RenbeLor.KioskApp.Models;

namespace RenbeLor.KioskApp.Controls
{
    public class WebView2Control : ReactiveObject
    {
        private readonly string binFolder;
        private readonly RunData runData;
        private readonly string chromiumArgs;
        private readonly BrowserTypes browserType;
        private bool initiallyLoaded;
        private ILogger logger;
        private readonly IDisposable initWebview;
        private readonly IDisposable repeatNavigationSub;

        private bool initialized;
        /// <summary>
        /// True only after the core has initialized successfully, and reset to false at the start
        /// of each CreateControlAsync call. Because RaiseAndSetIfChanged notifies only on a real
        /// change, each flip to true re-arms the navigation subscription.
        /// </summary>
        public bool Initialized
        {
            get => initialized;
            set => this.RaiseAndSetIfChanged(ref initialized, value);
        }

        private bool firstPageLoaded;
        /// <summary>
        /// Set to true once, when the navigation started for UrlToOpen completes; nothing here
        /// resets it.
        /// </summary>
        public bool FirstPageLoaded
        {
            get => firstPageLoaded;
            set => this.RaiseAndSetIfChanged(ref firstPageLoaded, value);
        }

        /// <summary>
        /// Emits the current Initialized value on subscription and again on each change.
        /// </summary>
        public IObservable<bool> WebViewInitialized => this.WhenAnyValue(x => x.Initialized);
        public ISubject<bool> WebviewInitialized { get; set; } = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Starts as null, so a new subscriber sees null until the first navigation completes.
        /// </summary>
        public ISubject<UrlToOpen> NavigationComplete { get; set; } = new BehaviorSubject<UrlToOpen>(null);
        public ISubject<ErrorMessage> Errors { get; set; } = new BehaviorSubject<ErrorMessage>(null);

        private UrlToOpen urlToOpen;
        /// <summary>
        /// The url last handed to Navigate. NavigationStarting and NavigationCompleted compare
        /// against it.
        /// </summary>
        public UrlToOpen UrlToOpen
        {
            get => urlToOpen;
            set => this.RaiseAndSetIfChanged(ref urlToOpen, value);
        }

        /// <summary>
        /// Id of the navigation whose uri matched UrlToOpen when it started. Its default is 0 until
        /// such a navigation begins.
        /// </summary>
        private ulong navigationId;
        /// <summary>
        /// Stays null unless CreateControlAsync was given a bin folder or Chromium arguments; null
        /// makes EnsureCoreWebView2Async use a default environment.
        /// </summary>
        private CoreWebView2Environment chromiumEnv;
        private bool canGoBack;
        private bool canGoForward;
        private WebView2 browser;

        public bool CanGoBack
        {
            get => canGoBack;
            set => this.RaiseAndSetIfChanged(ref canGoBack, value);
        }

        public bool CanGoForward
        {
            get => canGoForward;
            set => this.RaiseAndSetIfChanged(ref canGoForward, value);
        }

        public bool IsEditable { get; set; }

        public WebView2 Browser
        {
            get => browser;
            set => this.RaiseAndSetIfChanged(ref browser, value);
        }

        public WebView2Control(ILoggerFactory loggerFactory, RunData runData, string chromiumArgs,
            IObservable<UrlToOpen> urlChange, BrowserTypes browserType)
        {
            binFolder = runData.WebView2Directory;
            this.runData = runData;
            this.chromiumArgs = chromiumArgs;
            this.browserType = browserType;
            logger = loggerFactory.CreateLogger(GetType());
            
            // CombineLatest waits until both sides have emitted, then re-emits on every change to
            // Initialized, Browser or the url. A url that arrives before initialization is
            // therefore held and navigated once Initialized turns true. After a rebuild, the last
            // url is replayed automatically.
            repeatNavigationSub = this.WhenAnyValue(x => x.Initialized, x => x.Browser)
                .CombineLatest(urlChange)
                .Where(x => x.Item1.Item1 && x.Item1.Item2.IsNotNull() && x.Item2.IsNotNull())
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    logger.LogTrace("Webview2 is initialized and UrlToOpen is: {url}, navigating there", x.Item2.Url);

                    var webview = x.Item1.Item2;
                    // Assigned before Navigate so that NavigationStarting can already match the
                    // new uri against it.
                    UrlToOpen = x.Item2;
                    try
                    {
                        webview.CoreWebView2.Navigate(UrlToOpen.Url);
                        // The success reply carries the MessageId of the request that asked for
                        // this url; a failure carries the same id on Errors.
                        App.This.SendMessageSafely(MessageWrapper.SuccessMessage(UrlToOpen.MessageId));
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Could not open url: {url}", UrlToOpen.Url);
                        OnError($"An error occurred while opening url: {UrlToOpen.Url}", e, UrlToOpen.MessageId);
                    }
                });
        }

        public async Task<WebView2> CreateControlAsync()
        {
            // Pauses the navigation subscription until the new core reports it is ready.
            Initialized = false;
            var chromiumDataDirectory = "";
            // Primary and Secondary get separate data directories, so they keep separate cookies
            // and storage. An unknown value throws here, outside the try, so it reaches the
            // caller.
            switch (browserType)
            {
                case BrowserTypes.Primary:
                    chromiumDataDirectory = runData.PrimaryBrowserDataDirectory;
                    break;
                case BrowserTypes.Secondary:
                    chromiumDataDirectory = runData.SecondaryBrowserDataDirectory;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(browserType), browserType, null);
            }
            
            try
            {
                logger.LogDebug("Creating webview2 control with bin folder: {binFolder} and chromium args: {chromiumArgs}",
                    binFolder, chromiumArgs);
                
                CoreWebView2EnvironmentOptions options = null;
                if (chromiumArgs.IsNotEmptyString())
                {
                    options = new CoreWebView2EnvironmentOptions(chromiumArgs);
                }

                // A custom environment is built only when there is a bin folder or an argument
                // string. Otherwise chromiumEnv keeps whatever it held before, which is null on
                // the first call.
                if (binFolder.IsNotEmptyString() || options.IsNotNull())
                {
                    chromiumEnv = await CoreWebView2Environment.CreateAsync(binFolder, chromiumDataDirectory, options);
                }

                // Each call creates a new control. The handlers are attached before
                // EnsureCoreWebView2Async so that the initialization-completed event is not
                // missed.
                Browser = new WebView2();
                // webview2 does not have partial transparency support, https://github.com/MicrosoftEdge/WebView2Feedback/issues/107
                Browser.DefaultBackgroundColor = Color.FromArgb(24, 24, 44); // AccentColor
                Browser.Initialized += WebView_Initialized;
				Browser.Loaded += WebViewLoaded;
                Browser.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
                Browser.NavigationStarting += WebView_NavigationStarting;
                Browser.SourceChanged += WebView_SourceChanged;
                Browser.ContentLoading += WebView_ContentLoading;
                Browser.NavigationCompleted += WebView_NavigationCompleted;
                await Browser.EnsureCoreWebView2Async(chromiumEnv);
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Could not create webview2");
                OnError($"An error occurred while creating webview2", e);
            }

            // After a caught failure, this may be null (if creation failed before the control was
            // built) or a control whose core never initialized. The cause is on Errors.
            return Browser;
        }

        private void WebView_Initialized(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Runs from the initialization-completed handler before Initialized is set, so browser
        /// shortcuts, dev tools, context menus, script dialogs, the status bar and password saving
        /// are off before the first navigation.
        /// </summary>
        void AfterInitializationSteps()
        {
            logger.LogDebug("Starting WebView2 core initialization");
            try
            {
                Browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                Browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                Browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                Browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                Browser.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                Browser.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Could not initialize WebView2 core");
                OnError($"An error occurred while initializing WebView2", e);
            }
        }

        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            logger.LogWarning(
                "Page: {pageUrl} is trying to open new window: {newWindowUrl}, user initiated: {userInitiated}",
                Browser.Source, e.Uri, e.IsUserInitiated);
            // The target is opened in this same CoreWebView2, so pages never open a separate
            // window.
            ((CoreWebView2) sender).Navigate(e.Uri);
            // Marking the request handled stops WebView2 from creating its own popup.
            e.Handled = true;
        }

        /// <summary>
        /// Only reports the failure with a null exception; nothing here rebuilds the browser.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            logger.LogError("Webview2 core process failed with fail kind: {failKind} and reason: {failReason}",
                e.ProcessFailedKind, e.Reason);
            OnError($"An error occurred in webview2 process with fail kind: {e.ProcessFailedKind} and reason: {e.Reason}",
                null);
        }

        private void WebView_CoreWebView2InitializationCompleted(object sender,
            CoreWebView2InitializationCompletedEventArgs e)
        {
            // On failure, Initialized stays false, so a waiting url is never navigated until
            // CreateControlAsync runs again.
            if (e.IsSuccess)
            {
                logger.LogDebug("CoreWebView2 initialization completed and successful");
                
                AfterInitializationSteps();
                Initialized = true;
            }
            else
            {
                logger.LogWarning(e.InitializationException, "Could not initialize CoreWebView2");
                OnError("An error occurred while initializing webview2 control", e.InitializationException);
            }
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only the navigation that started toward UrlToOpen counts as the first page, not
            // pages it redirects from or loads on the way.
            if (e.NavigationId == navigationId)
            {
                if (FirstPageLoaded == false)
                {
                    FirstPageLoaded = true;
                }
            }

            var webView = (WebView2) sender;
            webView.Focus();
            var source = webView.Source.ToString()?.TrimEnd('/');
            // A match republishes the original request, keeping its MessageId. Any other page,
            // such as a followed link or redirect, is published as a new UrlToOpen built from the
            // source.
            if (UrlToOpen.Url.Equals(source, StringComparison.InvariantCultureIgnoreCase))
            {
                NavigationComplete.OnNext(UrlToOpen);
            }
            else
            {
                NavigationComplete.OnNext(new UrlToOpen(source));
            }

            CanGoBack = webView.CanGoBack;
            CanGoForward = webView.CanGoForward;
        }

        private void WebView_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            logger.LogTrace($"WebView2 content loading for navigation id: {e.NavigationId}");
        }

        /// <summary>
        /// Also fires for same-document changes (IsNewDocument false), so the history flags stay
        /// right for in-page navigation.
        /// </summary>
        private void WebView_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            logger.LogTrace($"WebView2 source changing to new document: {e.IsNewDocument}");
            var webView = (WebView2) sender;
            CanGoBack = webView.CanGoBack;
            CanGoForward = webView.CanGoForward;
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            logger.LogTrace("WebView2 navigating to: " + e.Uri);
            // Only a start whose trimmed uri equals UrlToOpen.Url, ignoring case, records its id;
            // other navigations leave navigationId unchanged.
            if (e.Uri.TrimEnd('/').Equals(UrlToOpen.Url, StringComparison.InvariantCultureIgnoreCase))
            {
                navigationId = e.NavigationId;
            }
        }

        public void Focus()
        {
            Browser.Focus();
        }

        public void Refresh()
        {
            Browser.Reload();
        }

        /// <summary>
        /// Checking history first makes the call do nothing when there is no page to return to;
        /// GoForward works the same way.
        /// </summary>
        public void GoBack()
        {
            logger.LogTrace("Going back");
            if (Browser.CanGoBack)
            {
                Browser.CoreWebView2.GoBack();
            }
        }

        public void GoForward()
        {
            logger.LogTrace("Going forward");
            if (Browser.CanGoForward)
            {
                Browser.CoreWebView2.GoForward();
            }
        }

        /// <summary>
        /// Unhooks the navigation and load handlers and disposes the subscription, so no later url
        /// can navigate this control. Only then is the control disposed; an error during disposal
        /// goes to Errors.
        /// </summary>
        public void Clean()
        {
            logger.LogTrace("Cleaning up WebView2 control");
            if (Browser.IsNotNull())
            {
                Browser.Loaded -= WebViewLoaded;
                Browser.NavigationStarting -= WebView_NavigationStarting;
                Browser.SourceChanged -= WebView_SourceChanged;
                Browser.ContentLoading -= WebView_ContentLoading;
                Browser.NavigationCompleted -= WebView_NavigationCompleted;
            }

            initWebview?.Dispose();
            repeatNavigationSub?.Dispose();

            try
            {
                Browser?.Dispose();
            }
            catch (Exception e)
            {
                logger.LogTrace(e, "Cleaning up WebView2 control");
                OnError("An error occurred while cleaning webview2 control", e);
            }
        }

        /// <summary>
        /// The messageId ties an error to the request that caused it; internal failures pass none,
        /// leaving it null.
        /// </summary>
        private void OnError(string message, Exception ex, string messageId = null)
        {
            Errors.OnNext(new ErrorMessage(message, ex) {MessageId = messageId});
        }
        
        private void WebViewLoaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
