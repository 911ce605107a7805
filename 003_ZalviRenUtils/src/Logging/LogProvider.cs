using System;

namespace ZalviRen.Utils.Logging
{
    /// <summary>
    /// Hands out named <see cref="ILog"/> instances. Lines go to the current
    /// <see cref="ILogProvider"/>, which is Serilog unless set otherwise.
    /// </summary>
    public static class LogProvider
    {
        private static ILogProvider _currentLogProvider = new SerilogLogProvider();

        /// <summary>
        /// The provider that newly created loggers write to.
        /// </summary>
        public static ILogProvider CurrentLogProvider
        {
            get { return _currentLogProvider; }
            set { _currentLogProvider = value ?? new SerilogLogProvider(); }
        }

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
            return new LoggerExecutionWrapper(CurrentLogProvider.GetLogger(name));
        }
    }
}
