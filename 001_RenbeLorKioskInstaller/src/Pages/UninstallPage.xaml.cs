/*
 * Uninstall page. It binds to an UninstallViewModel and activates it so the view model's reactive
 * subscriptions start. It also appends each line of the application's log stream to a text box on
 * the UI thread.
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
    /// Interaction logic for UninstallPage.xaml
    /// </summary>
    public partial class UninstallPage : UserControl
    {
        private readonly Action onBack;
        private readonly Action onNext;

        public UninstallPage(Action onBack, Action onNext, UninstallViewModel viewModel)
        {
            this.onBack = onBack;
            this.onNext = onNext;
            DataContext = viewModel;
            // Activation runs the view model's WhenActivated block, which recomputes Steps
            // whenever LastInstallationStep changes. Without this call that subscription never
            // starts.
            viewModel.Activator.Activate();

            InitializeComponent();

            // The log stream replays every entry since startup, then each new one as it is written.
            App.This.LogStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(line =>
                {
                    // Lines reach this handler on the UI thread through ObserveOn, so the text box
                    // can be updated directly; ScrollToEnd keeps the newest line visible.
                    Log.AppendText(line + Environment.NewLine);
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
