/*
 * Shared base for the view models. It takes a logger from the App's factory, named after the type
 * each subclass passes in, and shows errors in a modal dialog. Because it reads App.This, a
 * subclass can only be created after App has built its logger factory.
 */
using System;
using System.Windows;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using RenbeLor.KioskInstaller.Dialogs;

namespace RenbeLor.KioskInstaller.ViewModels
{
    public class BaseViewModel : ReactiveObject, IActivatableViewModel
    {
        protected readonly ILogger logger;
        protected App ThisApp => App.This;
        protected ILoggerFactory LoggerFactory => ThisApp.LoggerFactory;

        public ViewModelActivator Activator { get; }

        protected BaseViewModel(Type viewModelType)
        {
            logger = ThisApp.LoggerFactory.CreateLogger(viewModelType);
            Activator = new ViewModelActivator();
        }

        protected void HandleError(string message, Exception ex = null)
        {
            var dlg = new ErrorDialog(
                message,
                ex
            );

            dlg.ShowDialog();
        }
    }
}
