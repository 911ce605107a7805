using System;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Events;

namespace ZalviRen.Utils.Logging
{
    /// <summary>
    /// Log provider that hands every line on to Serilog's static <see cref="Serilog.Log.Logger"/>,
    /// tagged with the logger name as its source context.
    /// </summary>
    public class SerilogLogProvider : ILogProvider
    {
        /// <summary>
        /// Gets a logger that writes to Serilog under the specified name.
        /// </summary>
        /// <param name="name">Name of the logger.</param>
        /// <returns>The logger reference.</returns>
        public Logger GetLogger(string name)
        {
            return (logLevel, messageFunc, exception, formatParameters) =>
            {
                // Serilog.Log.Logger is read on every call, so a logger configured after this one was created still gets the lines.
                var logger = string.IsNullOrEmpty(name)
                    ? Serilog.Log.Logger
                    : Serilog.Log.Logger.ForContext(Constants.SourceContextPropertyName, name);
                var level = ToSerilogLevel(logLevel);
                if (messageFunc == null)
                {
                    return logger.IsEnabled(level);
                }
                if (!logger.IsEnabled(level))
                {
                    return false;
                }
                logger.Write(level, exception, messageFunc(), formatParameters ?? new object[0]);
                return true;
            };
        }

        /// <summary>
        /// Opens a nested diagnostics context.
        /// </summary>
        /// <param name="message">The message to add to the diagnostics context.</param>
        /// <returns>A disposable that when disposed removes the message from the context.</returns>
        public IDisposable OpenNestedContext(string message)
        {
            return LogContext.PushProperty("NDC", message);
        }

        /// <summary>
        /// Opens a mapped diagnostics context.
        /// </summary>
        /// <param name="key">A key.</param>
        /// <param name="value">A value.</param>
        /// <returns>A disposable that when disposed removes the map from the context.</returns>
        public IDisposable OpenMappedContext(string key, string value)
        {
            return LogContext.PushProperty(key, value);
        }

        /// <summary>
        /// Maps a <see cref="LogLevel"/> to the matching Serilog level.
        /// </summary>
        public static LogEventLevel ToSerilogLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return LogEventLevel.Verbose;
                case LogLevel.Debug:
                    return LogEventLevel.Debug;
                case LogLevel.Info:
                    return LogEventLevel.Information;
                case LogLevel.Warn:
                    return LogEventLevel.Warning;
                case LogLevel.Error:
                    return LogEventLevel.Error;
                default:
                    return LogEventLevel.Fatal;
            }
        }
    }
}
