/*
 * Last page of the uninstall flow, bound to an UninstallViewModel. Back and Next just invoke the
 * callbacks passed in, so the owner controls where each one leads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenbeLor.KioskInstaller.ViewModels;

namespace RenbeLor.KioskInstaller.Pages
{
    /// <summary>
    /// Interaction logic for UninstallGoodbyePage.xaml
    /// </summary>
    public partial class UninstallGoodbyePage : UserControl
    {
        private readonly Action onBack;
        private readonly Action onNext;

        public UninstallGoodbyePage(Action onBack, Action onNext, UninstallViewModel viewModel)
        {
            this.onBack = onBack;
            this.onNext = onNext;
            // The page reads everything it shows from this view model and keeps none of it itself.
            DataContext = viewModel;
            InitializeComponent();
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
