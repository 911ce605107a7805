using System;

namespace ZalviRen.Redbox.Application.Logging
{
    /// <summary>
    /// This has the same parameter and return types as the public Logger delegate, so a Log method
    /// group converts directly to a Logger.
    /// </summary>
    internal interface ILog
    {
        /// <summary>Log a message to the logging system.</summary>
        /// <param name="logLevel"></param>
        /// <param name="messageFunc">The message function.</param>
        /// <param name="exception">An exception</param>
        /// <param name="formatParameters">The format parameters.</param>
        /// <returns>true if the message was logged; otherwise false.</returns>
        /// <remarks>
        /// Note to implementers: the message func should not be called if the loglevel is not enabled
        /// so as not to incur performance penalties.
        ///
        /// To check IsEnabled call Log with only LogLevel and check the return value, no message will be logged.
        /// </remarks>
        bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null,
          params object[] formatParameters);
    }
}
