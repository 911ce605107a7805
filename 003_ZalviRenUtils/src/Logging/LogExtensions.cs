using System;

namespace ZalviRen.Utils.Logging
{
    /// <summary>
    /// The Trace/Debug/Info/Warn/Error/Fatal forms callers write on an <see cref="ILog"/>.
    /// Messages are message templates; the args fill their holes in order.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Writes a Trace line.
        /// </summary>
        public static void Trace(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Trace, null, message, args);
        }

        /// <summary>
        /// Writes a Trace line with an exception.
        /// </summary>
        public static void Trace(this ILog logger, Exception exception, string message, params object[] args)
        {
            Write(logger, LogLevel.Trace, exception, message, args);
        }

        /// <summary>
        /// Writes a Trace line with an exception given after the message.
        /// </summary>
        public static void TraceException(this ILog logger, string message, Exception exception, params object[] args)
        {
            Write(logger, LogLevel.Trace, exception, message, args);
        }

        /// <summary>
        /// Writes a Trace line from a format string and its arguments.
        /// </summary>
        public static void TraceFormat(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Trace, null, message, args);
        }

        /// <summary>
        /// Tells whether Trace lines are written.
        /// </summary>
        public static bool IsTraceEnabled(this ILog logger)
        {
            return logger.Log(LogLevel.Trace, null);
        }

        /// <summary>
        /// Writes a Debug line.
        /// </summary>
        public static void Debug(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Debug, null, message, args);
        }

        /// <summary>
        /// Writes a Debug line with an exception.
        /// </summary>
        public static void Debug(this ILog logger, Exception exception, string message, params object[] args)
        {
            Write(logger, LogLevel.Debug, exception, message, args);
        }

        /// <summary>
        /// Writes a Debug line with an exception given after the message.
        /// </summary>
        public static void DebugException(this ILog logger, string message, Exception exception, params object[] args)
        {
            Write(logger, LogLevel.Debug, exception, message, args);
        }

        /// <summary>
        /// Writes a Debug line from a format string and its arguments.
        /// </summary>
        public static void DebugFormat(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Debug, null, message, args);
        }

        /// <summary>
        /// Tells whether Debug lines are written.
        /// </summary>
        public static bool IsDebugEnabled(this ILog logger)
        {
            return logger.Log(LogLevel.Debug, null);
        }

        /// <summary>
        /// Writes a Info line.
        /// </summary>
        public static void Info(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Info, null, message, args);
        }

        /// <summary>
        /// Writes a Info line with an exception.
        /// </summary>
        public static void Info(this ILog logger, Exception exception, string message, params object[] args)
        {
            Write(logger, LogLevel.Info, exception, message, args);
        }

        /// <summary>
        /// Writes a Info line with an exception given after the message.
        /// </summary>
        public static void InfoException(this ILog logger, string message, Exception exception, params object[] args)
        {
            Write(logger, LogLevel.Info, exception, message, args);
        }

        /// <summary>
        /// Writes a Info line from a format string and its arguments.
        /// </summary>
        public static void InfoFormat(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Info, null, message, args);
        }

        /// <summary>
        /// Tells whether Info lines are written.
        /// </summary>
        public static bool IsInfoEnabled(this ILog logger)
        {
            return logger.Log(LogLevel.Info, null);
        }

        /// <summary>
        /// Writes a Warn line.
        /// </summary>
        public static void Warn(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Warn, null, message, args);
        }

        /// <summary>
        /// Writes a Warn line with an exception.
        /// </summary>
        public static void Warn(this ILog logger, Exception exception, string message, params object[] args)
        {
            Write(logger, LogLevel.Warn, exception, message, args);
        }

        /// <summary>
        /// Writes a Warn line with an exception given after the message.
        /// </summary>
        public static void WarnException(this ILog logger, string message, Exception exception, params object[] args)
        {
            Write(logger, LogLevel.Warn, exception, message, args);
        }

        /// <summary>
        /// Writes a Warn line from a format string and its arguments.
        /// </summary>
        public static void WarnFormat(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Warn, null, message, args);
        }

        /// <summary>
        /// Tells whether Warn lines are written.
        /// </summary>
        public static bool IsWarnEnabled(this ILog logger)
        {
            return logger.Log(LogLevel.Warn, null);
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
        /// Tells whether Error lines are written.
        /// </summary>
        public static bool IsErrorEnabled(this ILog logger)
        {
            return logger.Log(LogLevel.Error, null);
        }

        /// <summary>
        /// Writes a Fatal line.
        /// </summary>
        public static void Fatal(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Fatal, null, message, args);
        }

        /// <summary>
        /// Writes a Fatal line with an exception.
        /// </summary>
        public static void Fatal(this ILog logger, Exception exception, string message, params object[] args)
        {
            Write(logger, LogLevel.Fatal, exception, message, args);
        }

        /// <summary>
        /// Writes a Fatal line with an exception given after the message.
        /// </summary>
        public static void FatalException(this ILog logger, string message, Exception exception, params object[] args)
        {
            Write(logger, LogLevel.Fatal, exception, message, args);
        }

        /// <summary>
        /// Writes a Fatal line from a format string and its arguments.
        /// </summary>
        public static void FatalFormat(this ILog logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Fatal, null, message, args);
        }

        /// <summary>
        /// Tells whether Fatal lines are written.
        /// </summary>
        public static bool IsFatalEnabled(this ILog logger)
        {
            return logger.Log(LogLevel.Fatal, null);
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
