/*
 * Base view model that gives kiosk screens shared app services, a per-type logger, retry helpers
 * and exception-swallowing wrappers. Services are read from the current App instance each time
 * they are accessed. Retry helpers repeat an operation with growing pauses and then throw one
 * AggregateException holding every failure. Deactivate tears down the activator, and Dispose
 * releases AdditionalDisposables and any activator that remains.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using RenbeLor.KioskApp.Helpers;
using RenbeLor.KioskApp.Providers;

namespace RenbeLor.KioskApp.ViewModels
{
    public abstract class BaseViewModel : ReactiveObject, IActivatableViewModel, IDisposable
    {
        /// <summary>
        /// Static, so one stream is shared by every view model; as a BehaviorSubject it replays the
        /// latest value to new subscribers, starting with 0.
        /// </summary>
        public static ISubject<int> FlashWindow { get; } = new BehaviorSubject<int>(0);
        /// <summary>
        /// Starts as null, so a new subscriber receives null before any real request is pushed.
        /// </summary>
        public static ISubject<Unit?> BringWindowToTop { get; } = new BehaviorSubject<Unit?>(null);

        /// <summary>
        /// Each service property re-reads App.This on every access instead of caching it.
        /// </summary>
        protected App ThisApp => App.This;
        protected ILoggerFactory LoggerFactory => ThisApp.LoggerFactory;
        public RunData RunData => ThisApp.RunData;
        public WebsocketProvider WebsocketProvider => ThisApp.WebsocketProvider;
        
        public ViewModelActivator Activator { get; private set; }
        
        protected readonly ILogger logger;
        
        protected CompositeDisposable AdditionalDisposables { get; set; } = new CompositeDisposable();

        protected BaseViewModel(Type viewModelType)
        {
            // The logger category is the passed type, so a derived class should pass its own type
            // here.
            logger = ThisApp.LoggerFactory.CreateLogger(viewModelType);
            Activator = new ViewModelActivator();
        }
        
        protected void HandleCommandError(string commandMessage, Exception ex)
        {
            logger.LogError(ex, commandMessage);
        }

        #region Resilience
        /// <summary>
        /// Runs what up to howManyTimes times and returns the first successful result; with the
        /// defaults, failures are followed by pauses of 300, 600 and 900 ms.
        /// </summary>
        public async Task<T> TryAsync<T>(
            Func<Task<T>> what,
            int howManyTimes = 3,
            int delay = 300,
            [CallerMemberName] string memberName = "")
        {
            // The 3 is only an initial capacity; the list grows if howManyTimes is larger.
            var attemptExceptions = new List<Exception>(3);
            
            // If howManyTimes is zero or negative the loop never runs and an AggregateException
            // with no inner exceptions is thrown.
            for (var i = 0; i < howManyTimes; i++)
            {
                try
                {
                    logger.LogTrace($"Running method: {memberName} for the {i + 1}. time.");
                    // ConfigureAwait(false) means the code after this await may not resume on the
                    // UI thread.
                    return await what().ConfigureAwait(false);
                }
                catch (AggregateException ex)
                {
                    logger.LogDebug(ex, $"Running method: {memberName} caused an exception on the {i + 1}. try.");
                    attemptExceptions.Add(ex);
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, $"Running method: {memberName} caused an exception on the {i + 1}. try.");
                    attemptExceptions.Add(ex);
                }

                // The pause grows linearly with the attempt number and also runs after the last
                // failure, before the throw.
                await Task.Delay((i + 1) * delay);
            }

            throw new AggregateException(
                $"Even after {howManyTimes} attempts processing could not continue due to exceptions.",
                attemptExceptions);
        }
        
        /// <summary>
        /// Awaits every task in the same sequence on each attempt; a task that has already faulted
        /// fails again when re-awaited, so a retry only runs new work if enumerating tasks starts
        /// it.
        /// </summary>
        public async Task TryAllAsync(
            IEnumerable<Task> tasks,
            int howManyTimes = 3,
            int delay = 300,
            [CallerMemberName] string memberName = "")
        {
            var attemptExceptions = new List<Exception>(3);
            
            for (var i = 0; i < howManyTimes; i++)
            {
                try
                {
                    logger.LogTrace($"Running method: {memberName} for the {i + 1}. time.");
                    await Task.WhenAll(tasks);
                    return;
                }
                catch (AggregateException e)
                {
                    logger.LogDebug(e, $"Running method: {memberName} caused an exception on the {i + 1}. try.");
                    attemptExceptions.Add(e);
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, $"Running method: {memberName} caused an exception on the {i + 1}. try.");
                    attemptExceptions.Add(ex);
                }

                await Task.Delay((i + 1) * delay);
            }

            throw new AggregateException(
                $"Even after {howManyTimes} attempts processing could not continue due to exceptions.",
                attemptExceptions);
        }
        #endregion

        public void SendMessageSafely(object data) => ThisApp.SendMessageSafely(data);
        public void SendSuccess(string messageId) => ThisApp.SendSuccess(messageId);
        public void SendError(string messageId, string message, Exception ex = null) => ThisApp.SendError(messageId, message, ex);

        #region Safe Catching
        /// <summary>
        /// Swallows every exception without logging and returns default, so a caller cannot tell a
        /// failure from a genuine default result.
        /// </summary>
        protected async Task<T> BlindCatch<T>(Func<Task<T>> what)
        {
            try { return await what(); }
            catch { return default; }
        }
        
        protected T BlindCatch<T>(Func<T> what)
        {
            try { return what(); }
            catch { return default; }
        }
        
        /// <summary>
        /// Failures are logged at error level and not rethrown; a null errorMessage falls back to a
        /// generic text.
        /// </summary>
        protected void SafeCatch(Action what, string errorMessage)
        {
            try { what(); }
            catch (Exception ex)
            {
                logger.LogError(ex, errorMessage ?? "An error occurred while running the action");
            }
        }
        
        protected T SafeCatch<T>(Func<T> what, string errorMessage)
        {
            try { return what(); }
            catch (Exception ex)
            {
                logger.LogError(ex, errorMessage ?? "An error occurred while running the action");
                return default;
            }
        }
        
        protected async Task<T> SafeCatch<T>(Func<Task<T>> what, string errorMessage)
        {
            try { return await what(); }
            catch (Exception ex)
            {
                logger.LogError(ex, errorMessage ?? "An error occurred while running the action");
                return default;
            }
        }
        #endregion

        /// <summary>
        /// Null-conditional calls let this run more than once; after the first call Activator stays
        /// null.
        /// </summary>
        public virtual void Deactivate()
        {
            Activator?.Deactivate();
            Activator?.Dispose();
            Activator = null;
        }

        /// <summary>
        /// Does not call Deactivate; the activator is only disposed here if Deactivate has not
        /// already cleared it.
        /// </summary>
        public virtual void Dispose()
        {
            AdditionalDisposables?.Dispose();
            Activator?.Dispose();
        }
    }
}
