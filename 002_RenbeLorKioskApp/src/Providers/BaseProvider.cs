/*
 * Base class for providers: it gives each one a logger named for its concrete type and a retry
 * helper for server calls. TryAsync runs the supplied delegate until it returns a value or the
 * attempts run out. A WebException causes a growing pause before the next attempt, while any other
 * exception is logged and retried at once. When every attempt fails, the caller gets a new generic
 * exception with no original exception attached.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenbeLor.KioskApp.Extensions;

namespace RenbeLor.KioskApp.Providers
{
    public abstract class BaseProvider
    {
        protected readonly ILogger log;

        protected ILoggerFactory LoggerFactory { get; set; }

        protected BaseProvider(ILoggerFactory loggerFactory, Type providerType)
        {
            log = loggerFactory.CreateLogger(providerType);
        }

        /// <summary>
        /// Each attempt logs at trace level, tagged with eventId when one is given, and the
        /// compiler fills memberName with the caller's name. With the defaults of 3 attempts and
        /// 300 ms, constant web failures wait 300, 600 and 900 ms, including after the last
        /// attempt, before the final throw. A howManyTimes of zero or less never calls the delegate
        /// and throws at once.
        /// </summary>
        public async Task<T> TryAsync<T>(Func<Task<T>> what, int howManyTimes = 3, int delay = 300, EventId? eventId = null, [CallerMemberName]string memberName = "")
        {
            Exception e = null;

            for (var i = 0; i < howManyTimes; i += 1)
            {
                // Zero means this attempt had no web failure, and one selects the delayed-retry
                // branch of the switch below.
                var exceptionValue = 0;
                try
                {
                    var msg = $"Running method: {memberName} for the {i + 1}. time.";

                    if (eventId.IsNotNull())
                    {
                        log.LogTrace(eventId.Value, msg);
                    }
                    else
                    {
                        log.LogTrace(msg);
                    }

                    return await what().ConfigureAwait(false);
                }
                catch (WebException ex)
                {
                    e = ex;
                    // let's make a retry because state not yet change to server
                    exceptionValue = 1;
                }
                catch (Exception ex)
                {
                    // Non-web failures are only logged, so the loop moves straight to the next
                    // attempt without any pause.
                    var msg = $"Method: {memberName} caused an exception while communicating with server for the {i + 1} try";
                    if (eventId.IsNotNull())
                    {
                        log.LogDebug(eventId.Value, ex, msg);    
                    }
                    else
                    {
                        log.LogDebug(ex, msg);
                    }
                    
                }

                switch (exceptionValue)
                {
                    case 1:
                        var message = $"Method: {memberName} caused an web exception while communicating with server for the {i + 1} try";
                        if (eventId.IsNotNull())
                        {
                            log.LogDebug(eventId.Value, e, message);    
                        }
                        else
                        {
                            log.LogDebug(e, message);
                        }
                        

                        // The backoff is linear, so the pause grows by delay milliseconds with
                        // each failed attempt.
                        await Task.Delay((i + 1) * delay);
                        break;
                }

                // Clears the stored web exception so the next attempt starts without one.
                e = null;
            }

            throw new Exception($"Could not successfully finish server request even after {howManyTimes} attempts.");
        }
    }
}
