/*
 * Shows an error message and its exception in a window bound to itself. Close requests, including
 * CloseDialog, go through the Close command binding.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RenbeLor.KioskInstaller.Dialogs
{
    /// <summary>
    /// Interaction logic for ErrorDialog.xaml
    /// </summary>
    public partial class ErrorDialog : Window
    {
        public ErrorDialog(string message, Exception exception)
        {
            // The values are assigned before DataContext is set because the class raises no change
            // notifications, so bindings read them only once.
            Message = message;
            Exception = exception;
            InitializeComponent();
            DataContext = this;

            CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, (sender, args) => Close()));
        }

        public string Message { get; private set; }

        public Exception Exception { get; private set; }

        private void CloseDialog(object sender, RoutedEventArgs e)
        {
            DialogResult = null;
            ApplicationCommands.Close.Execute(null, this);
        }
    }
}
