using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace ZalviRen.Foundation.Android.Logging
{
    /// <summary>
    /// Source of named loggers and of nested or mapped log contexts. A context closes when its
    /// disposable is disposed.
    /// </summary>
    public interface ILogProvider
    {
        /// <summary>
        /// Gets a log <see cref="Logger"/> by name.
        /// </summary>
        /// <param name="name">The name of the log, typically a class name.</param>
        /// <returns>A <see cref="Logger"/> instance that can be used to log messages.</returns>
        Logger GetLogger(string name);

        /// <summary>
        /// Opens a new or existing nested log context.
        /// </summary>
        /// <param name="message">The message that describes the nested operation.</param>
        /// <returns>An <see cref="IDisposable" /> type that closes the context when it is disposed.</returns>
        IDisposable OpenNestedContext(string message);

        /// <summary>
        /// Opens a new or existing mapped log context using the name-value format.
        /// </summary>
        /// <param name="key">The name, or key, to identify dynamic context with.</param>
        /// <param name="value">The context value.</param>
        /// <returns>An <see cref="IDisposable"/> type that closes the context when it is disposed.</returns>
        IDisposable OpenMappedContext(string key, string value);
    }

    /// <summary>
    /// messageFunc is a delegate, so the message text is built only if the implementation calls it.
    /// </summary>
    internal interface ILog
    {
        bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters);
    }

    /// <summary>
    /// Has the same signature as ILog.Log, so a provider can return any matching method as a
    /// logger.
    /// </summary>
    public delegate bool Logger(LogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters);

    /// <summary>
    /// Ordered from most to least verbose; the values follow declaration order, 0 to 5.
    /// </summary>
    public enum LogLevel
    {
        Trace, Debug, Info, Warn, Error, Fatal
    }

}
