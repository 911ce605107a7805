using System;

namespace ZalviRen.Utils.Logging
{
    /// <summary>
    /// <see cref="ILog"/> over a <see cref="Logger"/> delegate. A failure inside the logging
    /// system never reaches the caller.
    /// </summary>
    public class LoggerExecutionWrapper : ILog
    {
        private readonly Logger _logger;

        /// <summary>
        /// Wraps the specified logger delegate.
        /// </summary>
        /// <param name="logger">The logger delegate.</param>
        public LoggerExecutionWrapper(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Log a message the specified log level. With a null <paramref name="messageFunc"/> only
        /// tells whether the level is enabled.
        /// </summary>
        public bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null,
            params object[] formatParameters)
        {
            try
            {
                if (messageFunc == null)
                {
                    return _logger(logLevel, null);
                }
                return _logger(logLevel, messageFunc, exception, formatParameters);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
