/*
 * Settings shared by stream loggers: the stream that receives messages and the lowest level passed
 * on, which is Warning unless set.
 */
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;

namespace RenbeLor.KioskInstaller.Loggers
{
    public class StreamLoggerConfig
    {
        public int EventId { get; set; }

        public ISubject<string> Stream { get; set; }

        public LogLevel MinLogLevel { get; set; } = LogLevel.Warning;
    }
}
