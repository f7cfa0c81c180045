/*
 * Main window of the setup wizard. It adds a marker to its title when the process runs elevated
 * and binds to a new MainViewModel that drives the pages. Closing it shuts down the whole
 * application, even if other windows are still open.
 */
using System;
using System.Windows;
using RenbeLor.KioskInstaller.Helpers;
using RenbeLor.KioskInstaller.ViewModels;

namespace KioskInstaller
{
    public partial class MainWindow : Window
    {
        private MainViewModel viewModel;

        public MainWindow()
        {
            InitializeComponent();
            Title = "Kiosk Setup";
            if (SecurityHelper.IsRunningAsAdministrator())
            {
                Title += " ( Administrator )";
            }

            DataContext = viewModel = new MainViewModel();
            Closed += MainWindow_Closed;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
