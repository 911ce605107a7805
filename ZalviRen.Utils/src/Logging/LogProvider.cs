using System;

namespace ZalviRen.Utils.Logging
{
    /// <summary>
    /// Hands out named <see cref="ILog"/> instances whose lines go to Serilog.
    /// </summary>
    public static class LogProvider
    {
        private static readonly ILogProvider _currentLogProvider = new SerilogLogProvider();

        /// <summary>
        /// Gets a logger named after the full name of <typeparamref name="T"/>.
        /// </summary>
        public static ILog For<T>()
        {
            return GetLogger(typeof(T));
        }

        /// <summary>
        /// Gets a logger named after the full name of the specified type.
        /// </summary>
        public static ILog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        /// <summary>
        /// Gets a logger with the specified name.
        /// </summary>
        public static ILog GetLogger(string name)
        {
            return new LoggerExecutionWrapper(_currentLogProvider.GetLogger(name));
        }
    }
}
