/*
 * Final install page, bound to the InstallViewModel it is given. Its Back and Next buttons only
 * invoke the callbacks supplied by the owner, so navigation is decided outside the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenbeLor.KioskInstaller.ViewModels;

namespace RenbeLor.KioskInstaller.Pages
{
    /// <summary>
    /// Interaction logic for GoodbyePage.xaml
    /// </summary>
    public partial class GoodbyePage : UserControl
    {
        private readonly Action onBack;
        private readonly Action onNext;

        public GoodbyePage(Action onBack, Action onNext, InstallViewModel installViewModel)
        {
            this.onBack = onBack;
            this.onNext = onNext;
            // Bindings in the page's XAML read from this view model; the page keeps no display
            // state of its own.
            DataContext = installViewModel;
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
