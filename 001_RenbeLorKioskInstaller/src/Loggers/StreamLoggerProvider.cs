/*
 * Hands out one StreamLogger per category name, and all of them share the same config object.
 * Changing its Stream or MinLogLevel therefore affects every logger already created.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace RenbeLor.KioskInstaller.Loggers
{
    public class StreamLoggerProvider : ILoggerProvider
    {
        private readonly StreamLoggerConfig _config;
        private readonly ConcurrentDictionary<string, StreamLogger> _loggers = new ConcurrentDictionary<string, StreamLogger>();

        public StreamLoggerProvider(StreamLoggerConfig config)
        {
            _config = config;
        }
        public ILogger CreateLogger(string categoryName)
        {
            // GetOrAdd returns the cached logger when a category is requested again, instead of
            // building a second one.
            return _loggers.GetOrAdd(categoryName, name => new StreamLogger(name, _config));
        }

        public void Dispose()
        {
            _loggers.Clear();
        }
    }
}
