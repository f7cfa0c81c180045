/*
 * Opening page that asks whether to install or uninstall. It passes the choice to a callback
 * supplied by its owner, and keeps no state of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenbeLor.KioskInstaller.Constants;

namespace RenbeLor.KioskInstaller.Pages
{
    /// <summary>
    /// Interaction logic for FirstPage.xaml
    /// </summary>
    public partial class FirstPage : UserControl
    {
        /// <summary>
        /// Invoked once per button click with the chosen setup type; the owner decides which page
        /// follows.
        /// </summary>
        private readonly Action<SetupTypes> onNext;

        public FirstPage(Action<SetupTypes> onNext)
        {
            this.onNext = onNext;
            InitializeComponent();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            onNext.Invoke(SetupTypes.Install);
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            onNext.Invoke(SetupTypes.Uninstall);
        }
    }
}
