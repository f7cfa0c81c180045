/*
 * Runs a kiosk screen with two WebView2 browsers, primary and secondary, and routes incoming app
 * messages to them. StartInitialization executes InitialCommand, which rebuilds the primary
 * browser and then the secondary one. Each rebuild cleans the old control, drops its subscriptions
 * and creates a new control fed by that browser's URL subject. When the view activates,
 * subscriptions track browser initialization to announce readiness and primary visibility. Those
 * subscriptions also dispatch switch, restart, change-URL and refresh messages. Refresh messages
 * are held back until the target browser reports initialized.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.Controls;
using RenbeLor.KioskApp.Extensions;
using RenbeLor.KioskApp.Interfaces;
using RenbeLor.KioskApp.Messages;
using RenbeLor.KioskApp.Models;

namespace RenbeLor.KioskApp.ViewModels;

public class MainViewModel : BaseViewModel
{
	/// <summary>
	/// Assigned only inside WhenActivated, so they are null before activation. Each emits true only
	/// when the control exists, its Browser is non-null and Initialized is true.
	/// </summary>
	private IObservable<bool> primaryBrowserInitialized;
	private IObservable<bool> secondaryBrowserInitialized;

	/// <summary>
	/// Holds subscriptions to one browser control's streams. The bag is disposed and replaced on
	/// every recreation, so a discarded control no longer updates SiteUrl or forwards errors.
	/// </summary>
	private CompositeDisposable primaryBrowserDisposables = new CompositeDisposable();
	private CompositeDisposable secondaryBrowserDisposables = new CompositeDisposable();

	/// <summary>
	/// A BehaviorSubject replays its latest value to each new subscriber and starts with null. It
	/// is handed to every WebView2Control created for this browser.
	/// </summary>
	private ISubject<UrlToOpen> primaryUrlToChange = new BehaviorSubject<UrlToOpen>(null);
	public ISubject<UrlToOpen> PrimaryUrlToChange => primaryUrlToChange;

	private ISubject<UrlToOpen> secondaryUrlToChange = new BehaviorSubject<UrlToOpen>(null);
	public ISubject<UrlToOpen> SecondaryUrlToChange => secondaryUrlToChange;

	private AppSettings appSettings;
	public AppSettings AppSettings
	{
		get => appSettings;
		set => this.RaiseAndSetIfChanged(ref appSettings, value);
	}

	private bool invalidUrl = false;
	public bool InvalidUrl
	{
		get => invalidUrl;
		set => this.RaiseAndSetIfChanged(ref invalidUrl, value);
	}

	private bool secondaryInvalidUrl = false;
	public bool SecondaryInvalidUrl
	{
		get => secondaryInvalidUrl;
		set => this.RaiseAndSetIfChanged(ref secondaryInvalidUrl, value);
	}

	private BrowserTypes selectedBrowser = BrowserTypes.Primary;

	public BrowserTypes SelectedBrowser
	{
		get => selectedBrowser;
		set => this.RaiseAndSetIfChanged(ref selectedBrowser, value);
	}

	private string siteUrl;

	public string SiteUrl
	{
		get => siteUrl;
		set => this.RaiseAndSetIfChanged(ref siteUrl, value);
	}

	private string secondarySiteUrl;

	public string SecondarySiteUrl
	{
		get => secondarySiteUrl;
		set => this.RaiseAndSetIfChanged(ref secondarySiteUrl, value);
	}

	private bool canGoForward;
	public bool CanGoForward
	{
		get => canGoForward;
		set => this.RaiseAndSetIfChanged(ref canGoForward, value);
	}

	private bool canGoBack;
	public bool CanGoBack
	{
		get => canGoBack;
		set => this.RaiseAndSetIfChanged(ref canGoBack, value);
	}
	/// <summary>
	/// Runs RecreateWebViewControl and is started by StartInitialization.
	/// </summary>
	public ReactiveCommand<Unit, Unit> InitialCommand { get; private set; }
	private WebView2Control primaryBrowser;
	public WebView2Control PrimaryBrowser
	{
		get => primaryBrowser;
		set => this.RaiseAndSetIfChanged(ref primaryBrowser, value);
	}
	
	private WebView2Control secondaryBrowser;
	public WebView2Control SecondaryBrowser
	{
		get => secondaryBrowser;
		set => this.RaiseAndSetIfChanged(ref secondaryBrowser, value);
	}
	
	public ReactiveCommand<Unit, Unit> PrimaryRefreshCommand { get; private set; }
	
	private bool primaryBrowserVisible;

	public bool PrimaryBrowserVisible
	{
		get => primaryBrowserVisible;
		set => this.RaiseAndSetIfChanged(ref primaryBrowserVisible, value);
	}

	private bool secondaryBrowserVisible = false;

	public bool SecondaryBrowserVisible
	{
		get => secondaryBrowserVisible;
		set => this.RaiseAndSetIfChanged(ref secondaryBrowserVisible, value);
	}

	private ReactiveCommand<Unit, Unit> primaryGoBackCommand;

	public ReactiveCommand<Unit, Unit> PrimaryGoBackCommand
	{
		get => primaryGoBackCommand;
		set => this.RaiseAndSetIfChanged(ref primaryGoBackCommand, value);
	}

	private ReactiveCommand<Unit, Unit> primaryGoForwardCommand;

	public ReactiveCommand<Unit, Unit> PrimaryGoForwardCommand
	{
		get => primaryGoForwardCommand;
		set => this.RaiseAndSetIfChanged(ref primaryGoForwardCommand, value);
	}

	/// <summary>
	/// Commands are built here, but every stream subscription is made in WhenActivated and disposed
	/// with that activation's bag.
	/// </summary>
	public MainViewModel(AppSettings appSettings) : base(typeof(MainViewModel))
	{
		AppSettings = appSettings;
		InitialCommand = ReactiveCommand.CreateFromTask(RecreateWebViewControl);
		
		// Does nothing while no primary control has been created yet.
		PrimaryRefreshCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async u =>
		{
			PrimaryBrowser?.Refresh();
			return u;
		});
		
		this.WhenActivated((disposables) =>
		{
			// Re-evaluates when either the control is replaced or its Initialized value changes.
			// The null checks make the result false instead of throwing while no control exists.
			primaryBrowserInitialized = this.WhenAnyValue(x => x.PrimaryBrowser, x => x.PrimaryBrowser.Initialized)
                .Select(x => x.Item1.IsNotNull() && x.Item1.Browser.IsNotNull() && x.Item2);
            
            secondaryBrowserInitialized = this.WhenAnyValue(x => x.SecondaryBrowser, x => x.SecondaryBrowser.Initialized)
                .Select(x => x.Item1.IsNotNull() && x.Item1.Browser.IsNotNull() && x.Item2);

            // Each true value logs and sends KioskReadyMessage, with no de-duplication. A later
            // true value, for example from a recreated control, sends it again.
            primaryBrowserInitialized
	            .Where(x => x)
                .Subscribe(x =>
                {
	                logger.LogInformation("Application initialized");
	                SendMessageSafely(new KioskReadyMessage());
                })
                .DisposeWith(disposables);

            // The primary browser is shown only once its control exists, is initialized and has
            // loaded its first page. Any change to these three values rewrites
            // PrimaryBrowserVisible, including a value set earlier by SwitchToBrowser.
            this.WhenAnyValue(x => x.PrimaryBrowser, x => x.PrimaryBrowser.Initialized, x => x.PrimaryBrowser.FirstPageLoaded)
                .Select(x => x.Item1.IsNotNull() && x.Item2 && x.Item3)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    this.PrimaryBrowserVisible = x;
                })
                .DisposeWith(disposables);

            // Null settings are ignored, so the previous AppSettings stay in place.
            ThisApp.AppSettingsChanged.Where(x => x.IsNotNull())
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    AppSettings = x;
                })
                .DisposeWith(disposables);

            // The message wrapper itself is converted here, not its Payload. A browser value
            // outside Primary and Secondary makes SwitchToBrowser throw before any success is
            // sent.
            ThisApp.IncomingMessage.Where(x => x.IsNotNull() && x.MessageType.Equals(MessageTypes.SwitchToBrowser))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x =>
                {
					var switchToBrowserMessage = x.To<SwitchToBrowserMessage>();
					SwitchToBrowser(x.MessageId, switchToBrowserMessage.Browser);
                })
                .DisposeWith(disposables);
            
            // These types are handled at once, whether or not the target browser has initialized.
            string[] safeTypes = {MessageTypes.ChangeUrl, MessageTypes.RestartBrowser};
            
            ThisApp.IncomingMessage.Where(x => x.IsNotNull() && safeTypes.Contains(x.MessageType))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x =>
                {
	                string messageId = x.MessageId;
	                switch (x.MessageType)
	                {
		                // Success is sent only after the recreation completes. If recreation
		                // throws, SendSuccess is not reached.
		                case MessageTypes.RestartBrowser:
			                var restartBrowserMessage = x.Payload.To<RestartBrowserMessage>();
			                await RestartBrowser(restartBrowserMessage.Browser, restartBrowserMessage.ChromiumArgs);
			                SendSuccess(messageId);
			                break;
		                // The message id travels with the URL on the browser's subject, and no
		                // success reply is sent here. A browser value outside the two cases does
		                // nothing.
		                case MessageTypes.ChangeUrl:
			                var changeUrlMessage = x.Payload.To<ChangeUrlMessage>();
			                switch (changeUrlMessage.Browser)
			                {
				                case BrowserTypes.Primary:
					                PrimaryUrlToChange.OnNext(new UrlToOpen(messageId, changeUrlMessage.NewUrl));
					                break;
				                case BrowserTypes.Secondary:
					                SecondaryUrlToChange.OnNext(new UrlToOpen(messageId, changeUrlMessage.NewUrl));
					                break;
			                }
			                break;
	                }
                })
                .DisposeWith(disposables);
            
            // CombineLatest pairs each refresh message with the latest initialization state, and
            // emits only after both sides have produced a value. For example, a refresh arriving
            // before init produces (msg, false), which is filtered out. When init turns true,
            // (msg, true) passes and the message is handled.
            string[] unsafeTypes = {MessageTypes.RefreshBrowser};
            ThisApp.IncomingMessage.Where(x => x.IsNotNull() && unsafeTypes.Contains(x.MessageType))
                .Where(x => x.Payload is IBrowserBasedMessage message && message.Browser == BrowserTypes.Primary)
                .CombineLatest(primaryBrowserInitialized)
                .Where(x => x.Item2)
                // A message is handled once, not again when the browser initializes anew.
                .DistinctUntilChanged(x => x.Item1)
                .Select(x => new { Control = PrimaryBrowser, Payload = x.Item1 })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x =>
                {
	                var control = x.Control;
	                var payload = x.Payload;
	                logger.LogDebug("Handling global message event with id: {messageId} of type: {messageType} for Primary browser", payload.MessageId, payload.MessageType);
	                await HandleBrowserMessage(control, payload);
                })
                .DisposeWith(disposables);
            
            // Mirrors the primary pipeline, taking only messages whose Browser is Secondary and
            // gating them on secondary initialization.
            ThisApp.IncomingMessage.Where(x => x.IsNotNull() && unsafeTypes.Contains(x.MessageType))
                .Where(x => x.Payload is IBrowserBasedMessage message && message.Browser == BrowserTypes.Secondary)
                .CombineLatest(secondaryBrowserInitialized)
                .Where(x => x.Item2)
                .DistinctUntilChanged(x => x.Item1)
                .Select(x => new { Control = SecondaryBrowser, Payload = x.Item1 })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x =>
                {
	                var control = x.Control;
	                var payload = x.Payload;
	                logger.LogDebug("Handling global message event with id: {messageId} of type: {messageType} for Secondary browser", payload.MessageId, payload.MessageType);
	                await HandleBrowserMessage(control, payload);
                })
                .DisposeWith(disposables);
		});
	}

	/// <summary>
	/// For RefreshBrowser, refreshes whichever browser the message names, through the current
	/// property. Any other message type skips the refresh and is still reported as success. Every
	/// exception, including an unknown browser value, becomes SendError with the message id.
	/// </summary>
	private async Task HandleBrowserMessage(WebView2Control control, MessageWrapper payload)
	{
		try
		{
			if (payload.MessageType == MessageTypes.RefreshBrowser)
			{
				var refreshBrowserMessage = payload.To<RefreshBrowserMessage>();
				switch (refreshBrowserMessage.Browser)
				{
					case BrowserTypes.Primary:
						PrimaryBrowser?.Refresh();
						break;
					case BrowserTypes.Secondary:
						SecondaryBrowser?.Refresh();
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			logger.LogInformation("Successfully processed message with id: {messageId}", payload.MessageId);
			SendSuccess(payload.MessageId);
		}
		catch (Exception exception)
		{
			var message = $"Failed to process incoming message with id: {payload.MessageId}";
			logger.LogError(exception, "Failed to process incoming message with id: {messageId}", payload.MessageId);
			SendError(payload.MessageId, message, exception);
		}
	}

	/// <summary>
	/// Dispatches to the matching recreation method. An unknown browser value throws, and the
	/// exception propagates to the caller.
	/// </summary>
	private async Task RestartBrowser(BrowserTypes browser, string chromiumArgs)
	{
		switch (browser)
		{
			case BrowserTypes.Primary:
				await RecreatePrimaryBrowser(chromiumArgs);
				break;
			case BrowserTypes.Secondary:
				await RecreateSecondaryBrowser(chromiumArgs);
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Execute is cold, so Subscribe is what starts the work. The subscription is kept in
	/// AdditionalDisposables.
	/// </summary>
	public void StartInitialization()
	{
		InitialCommand.Execute()
			.Subscribe()
			.DisposeWith(AdditionalDisposables);
	}

	/// <summary>
	/// Sets the view-model flags and also the WPF Visibility of each underlying Browser element
	/// directly. Each element is skipped when its control or Browser is null. Success is sent only
	/// after a valid branch runs.
	/// </summary>
	private void SwitchToBrowser(string messageId, BrowserTypes browser)
	{
		logger.LogInformation("Switching to {browser} browser based on message {messageId}", browser, messageId);
		switch (browser)
		{
			case BrowserTypes.Primary:
				PrimaryBrowserVisible = true;
				SecondaryBrowserVisible = false;
				if (PrimaryBrowser?.Browser != null) PrimaryBrowser.Browser.Visibility = System.Windows.Visibility.Visible;
				if (SecondaryBrowser?.Browser != null) SecondaryBrowser.Browser.Visibility = System.Windows.Visibility.Collapsed;
				break;
			case BrowserTypes.Secondary:
				PrimaryBrowserVisible = false;
				SecondaryBrowserVisible = true;
				if (PrimaryBrowser?.Browser != null) PrimaryBrowser.Browser.Visibility = System.Windows.Visibility.Collapsed;
				if (SecondaryBrowser?.Browser != null) SecondaryBrowser.Browser.Visibility = System.Windows.Visibility.Visible;
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(browser), browser, null);
		}
		SendSuccess(messageId);
	}

	/// <summary>
	/// The primary browser is fully created, and its default URL pushed, before the secondary
	/// browser's creation starts.
	/// </summary>
	public async Task RecreateWebViewControl()
	{
		await RecreatePrimaryBrowser();
		await RecreateSecondaryBrowser();
	}

	/// <summary>
	/// A non-empty chromiumArgs from a restart message overrides the configured value. The default
	/// "" falls back to AppSettings.WebView2Options.ChromiumArgs.
	/// </summary>
	private async Task RecreatePrimaryBrowser(string chromiumArgs = "")
	{
		// On the first call there is no control, so the cleanup is skipped and the
		// constructor-created bag is used.
		if (PrimaryBrowser.IsNotNull())
		{
			this.PrimaryBrowser.Clean();
			this.primaryBrowserDisposables.Dispose();
			this.primaryBrowserDisposables = new CompositeDisposable();
		}
		
		PrimaryBrowser = new WebView2Control(LoggerFactory, RunData, chromiumArgs.IsNotEmptyString() ? chromiumArgs : AppSettings.WebView2Options.ChromiumArgs, PrimaryUrlToChange, BrowserTypes.Primary);
		// The back and forward commands are rebuilt because their can-execute streams are bound to
		// this specific control's CanGoBack and CanGoForward. The command bodies still act on
		// whatever PrimaryBrowser is current when they run.
		PrimaryGoBackCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async u =>
		{
			PrimaryBrowser?.GoBack();
			return u;
		}, this.PrimaryBrowser.WhenAnyValue(x => x.CanGoBack).ObserveOn(RxApp.MainThreadScheduler));
		
		PrimaryGoForwardCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async u =>
		{
			PrimaryBrowser?.GoForward();
			return u;
		}, this.PrimaryBrowser.WhenAnyValue(x => x.CanGoForward).ObserveOn(RxApp.MainThreadScheduler));

		// Only non-empty URLs update SiteUrl, on the UI thread.
		this.PrimaryBrowser.NavigationComplete
			.Where(x => x.IsNotNull() && x.Url.IsNotEmptyString())
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(x =>
			{
				SiteUrl = x.Url;
			})
			.DisposeWith(primaryBrowserDisposables);
		
		// Non-null errors from the control are forwarded as outgoing messages.
		this.PrimaryBrowser.Errors.Where(x => x.IsNotNull())
			.Subscribe(SendMessageSafely)
			.DisposeWith(primaryBrowserDisposables);
			
		// The default URL is pushed only after creation completes. It uses the one-argument
		// UrlToOpen constructor, unlike message-driven changes, which carry a message id.
		await PrimaryBrowser.CreateControlAsync();

		PrimaryUrlToChange.OnNext(new UrlToOpen(AppSettings.DefaultUrl));
	}

	/// <summary>
	/// Performs the same teardown and construction as the primary, but creates no navigation
	/// commands and pushes no URL onto SecondaryUrlToChange afterwards.
	/// </summary>
	private async Task RecreateSecondaryBrowser(string chromiumArgs = "")
	{
		if (SecondaryBrowser.IsNotNull())
		{
			this.SecondaryBrowser.Clean();
			this.secondaryBrowserDisposables.Dispose();
			this.secondaryBrowserDisposables = new CompositeDisposable();
		}
		
		SecondaryBrowser = new WebView2Control(LoggerFactory, RunData, chromiumArgs.IsNotEmptyString() ? chromiumArgs : AppSettings.WebView2Options.ChromiumArgs, SecondaryUrlToChange, BrowserTypes.Secondary);

		this.SecondaryBrowser.NavigationComplete
			.Where(x => x.IsNotNull() && x.Url.IsNotEmptyString())
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(x =>
			{
				
			})
			.DisposeWith(secondaryBrowserDisposables);
		
		this.SecondaryBrowser.Errors.Where(x => x.IsNotNull())
			.Subscribe(SendMessageSafely)
			.DisposeWith(secondaryBrowserDisposables);
			
		await SecondaryBrowser.CreateControlAsync();
	}
}
