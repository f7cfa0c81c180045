/*
 * Shows install progress from the InstallViewModel it is given. It also mirrors the application's
 * log stream into a text box as lines arrive, while the owner's callbacks handle Back and Next.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using RenbeLor.KioskInstaller.Constants;
using RenbeLor.KioskInstaller.Models;
using RenbeLor.KioskInstaller.ViewModels;

namespace RenbeLor.KioskInstaller.Pages
{
    /// <summary>
    /// Interaction logic for InstallPage.xaml
    /// </summary>
    public partial class InstallPage : UserControl
    {
        private readonly Action onBack;
        private readonly Action onNext;

        /// <summary>
        /// The callbacks decide where Back and Next lead; the page only invokes them.
        /// </summary>
        public InstallPage(Action onBack, Action onNext, InstallViewModel installViewModel)
        {
            this.onBack = onBack;
            this.onNext = onNext;
            DataContext = installViewModel;
            InitializeComponent();

            // The log stream replays every entry since startup, then each new one as it is written.
            App.This.LogStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(line =>
                {
                    // ObserveOn has already moved this line onto the UI thread, which matters
                    // because log lines can be written from background tasks and WPF controls may
                    // only be changed on their own thread.
                    Log.AppendText(line + Environment.NewLine);
                    // Keeps the newest line in view after each append.
                    Log.ScrollToEnd();
                });
        }

        private void BackButton_OnClick(object sender, RoutedEventArgs e)
        {
            onBack.Invoke();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            onNext.Invoke();
        }
    }
}
