using System;

namespace ZalviRen.Utils.Logging
{
    /// <summary>
    /// The Debug/Info/Warn/Error forms callers write on an <see cref="ILog"/>.
    /// Messages are message templates; the args fill their holes in order.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Writes a Debug line.
        /// </summary>
        public static void Debug(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Debug, null, message, args);
        }

        /// <summary>
        /// Writes a Info line.
        /// </summary>
        public static void Info(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Info, null, message, args);
        }

        /// <summary>
        /// Writes a Warn line.
        /// </summary>
        public static void Warn(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Warn, null, message, args);
        }

        /// <summary>
        /// Writes a Error line.
        /// </summary>
        public static void Error(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Error, null, message, args);
        }

        /// <summary>
        /// Writes a Error line with an exception.
        /// </summary>
        public static void Error(this ILog logger, Exception exception, string message, params object[] args)
        {
            Write(logger, LogLevel.Error, exception, message, args);
        }

        /// <summary>
        /// Writes a Error line with an exception given after the message.
        /// </summary>
        public static void ErrorException(this ILog logger, string message, Exception exception, params object[] args)
        {
            Write(logger, LogLevel.Error, exception, message, args);
        }

        /// <summary>
        /// Writes a Error line from a format string and its arguments.
        /// </summary>
        public static void ErrorFormat(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Error, null, message, args);
        }

        /// <summary>
        /// Writes an Info line (the Serilog name of the level).
        /// </summary>
        public static void Information(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Info, null, message, args);
        }

        private static void Write(ILog logger, LogLevel level, Exception exception, string message, object[] args)
        {
            logger.Log(level, () => message, exception, args);
        }
    }
}
