/*
 * Runs a kiosk window that stays on top and in focus, and goes borderless and maximized whenever
 * the view model's RunData.IsFullscreen is true. The constructor activates the view model, makes
 * it the DataContext and follows IsFullscreen on the main-thread scheduler. Once loaded, a
 * background loop re-applies WindowHelper.SetWindowAsTop every second, while focus-loss events
 * re-activate the window at once. After first render the view model rebuilds the web view, and
 * Return in the URL field sends the typed address to it.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ReactiveUI;
using RenbeLor.KioskApp.Helpers;
using RenbeLor.KioskApp.Models;
using RenbeLor.KioskApp.ViewModels;

namespace RenbeLor.KioskApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly MainViewModel viewModel;
        private readonly ILogger<MainWindow> logger;

        /// <summary>
        /// Set in MainWindow_Loaded before the top-most loop starts, so the loop always has the
        /// handle.
        /// </summary>
        private IntPtr windowHandle;
        private Task checkTask;

        public MainWindow(ILoggerFactory loggerFactory, MainViewModel viewModel)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<MainWindow>();
            DataContext = this.viewModel = viewModel;

            // Don't remove this. This code allows the viewmodel to activate the relevant methods that allows us to control the browser behaviour.
            viewModel.Activator.Activate();
            Loaded += MainWindow_Loaded;
            InitializeComponent();

            // The window follows RunData.IsFullscreen; App sets it off and on again to re-fit the
            // window after a display change.
            viewModel.RunData.WhenAnyValue(x => x.IsFullscreen)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(SetFullscreen);
        }

        private void SetFullscreen(bool fullscreen)
        {
            // True gives a borderless, non-resizable, maximized window; false gives a bordered,
            // resizable, normal one.
            WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            ResizeMode = fullscreen ? ResizeMode.NoResize : ResizeMode.CanResize;
            // Restored first, so that maximizing again fits the window to the current display.
            WindowState = WindowState.Normal;
            WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            windowHandle = WindowHelper.GetWindowHandle(this);

            // Runs on a pool thread so the one-second sleep never blocks the UI; each pass hands
            // SetWindowAsTop to the UI thread through WindowHelper.OnMainThread.
            checkTask = Task.Run(() =>
            {
                while (true)
                {
                    WindowHelper.OnMainThread(
                        this,
                        () => { WindowHelper.SetWindowAsTop(windowHandle); });
                    Thread.Sleep(1000);
                }
            });
        }

        private void MainWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            FocusOnMe(sender);
        }

        private void MainWindow_Deactivated(object sender, System.EventArgs e)
        {
            FocusOnMe(sender);
        }

        private void MainWindow_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            FocusOnMe(sender);
        }

        /// <summary>
        /// Shared by all three focus-loss handlers; sender is cast to Window, and Topmost with
        /// Activate brings it back to the front.
        /// </summary>
        private void FocusOnMe(object sender)
        {
            var window = (Window) sender;
            window.Topmost = true;
            window.Activate();
        }

        protected override async void OnContentRendered(System.EventArgs e)
        {
            base.OnContentRendered(e);
            
            // Waits until the content has rendered once before asking the view model to build the
            // web view control.
            await viewModel.RecreateWebViewControl();
        }

        private async void UrlField_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return submits; other keys go on as normal typing.
            if (e.Key != Key.Return)
            {
                return;
            }
            
            // The whole field text becomes a UrlToOpen pushed to PrimaryUrlToChange, whose
            // subscribers in the view model handle navigation.
            viewModel.PrimaryUrlToChange.OnNext(new UrlToOpen(UrlField.Text));
        }
    }
}
