using System.Collections.Concurrent;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace ZalviRen.Redbox.Application.Android
{
    /// <summary>
    /// The log sinks the activity configures: the debug console and the in-memory queue.
    /// </summary>
    public static class LogSinkConfigurationExtensions
    {
        private const string DebugOutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// Writes log events to the debug output (the IDE's console while a debugger is attached).
        /// </summary>
        public static LoggerConfiguration DebugConsoleLogSink(this LoggerSinkConfiguration sinkConfiguration, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum, string outputTemplate = DebugOutputTemplate)
        {
            return sinkConfiguration.Debug(restrictedToMinimumLevel, outputTemplate);
        }

        /// <summary>
        /// Adds each log event at or above the minimum level to <paramref name="queue"/>, rendered
        /// by <paramref name="formatter"/>. A level switch, when given, controls the level instead;
        /// a queue limit, when given, bounds the number of entries kept.
        /// </summary>
        public static LoggerConfiguration InMemoryLogSink(this LoggerSinkConfiguration sinkConfiguration, ITextFormatter formatter, LogEventLevel restrictedToMinimumLevel, LoggingLevelSwitch levelSwitch, int? queueLimit, ConcurrentQueue<string> queue)
        {
            return sinkConfiguration.Sink(new InMemoryLogSink(formatter, queue, queueLimit), restrictedToMinimumLevel, levelSwitch);
        }
    }
}
