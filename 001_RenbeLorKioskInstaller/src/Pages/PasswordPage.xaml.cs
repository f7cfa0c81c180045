/*
 * Password entry page, bound to the InstallViewModel it is given. Back and Next are delegated to
 * callbacks supplied by the owner.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using RenbeLor.KioskInstaller.ViewModels;

namespace RenbeLor.KioskInstaller.Pages
{
    /// <summary>
    /// Interaction logic for PasswordPage.xaml
    /// </summary>
    public partial class PasswordPage : UserControl
    {
        private readonly Action onBack;
        private readonly Action onNext;

        public PasswordPage(Action onBack, Action onNext, InstallViewModel installViewModel)
        {
            this.onBack = onBack;
            this.onNext = onNext;
            DataContext = installViewModel;

            InitializeComponent();

            // Focus is set on Loaded rather than in the constructor, because a control that is not
            // yet in the visual tree can't take keyboard focus. This lets the user start typing at
            // once.
            Loaded += (sender, args) =>
            {
                PlainPassword.Focus();
            };
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            onNext.Invoke();
        }

        private void BackButton_OnClick(object sender, RoutedEventArgs e)
        {
            onBack.Invoke();
        }
    }
}
