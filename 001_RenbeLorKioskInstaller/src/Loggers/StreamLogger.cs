/*
 * Forwards each formatted log message to an observable string stream, so log text can be shown
 * while it is written. A message is dropped when its level is below the configured minimum or when
 * no stream is set.
 */
using System;
using Microsoft.Extensions.Logging;

namespace RenbeLor.KioskInstaller.Loggers
{
    public class StreamLogger : ILogger
    {
        private string name;
        private StreamLoggerConfig config;

        public StreamLogger(string name, StreamLoggerConfig config)
        {
            this.name = name;
            this.config = config;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            config.Stream.OnNext(formatter(state, exception));
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // With a null Stream nothing is enabled, so Log never calls OnNext on a missing
            // stream.
            return config.Stream != null && logLevel >= config.MinLogLevel;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
    }
}
