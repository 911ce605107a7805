namespace ZalviRen.Redbox.Application.Logging
{
    /// <summary>Defines the logging severities/level.</summary>
    public enum LogLevel
    {
        /// <summary>A log level of Trace. Most verbose level of logging.</summary>
        Trace,

        /// <summary>A log level of Debug. Verbose level of logging.</summary>
        Debug,

        /// <summary>A log level of Info. You should be writing log statements with this level that
        /// adds value to the log file in production.</summary>
        Info,

        /// <summary>A log level of Warn. You should be writing log statements with this level that
        /// indicates an unexpected application flow that should be easy to detect and rectify in the code.</summary>
        Warn,

        /// <summary>A log level of Error. You should be writing log statements with this level that
        /// indicates an unforseen error.</summary>
        Error,

        /// <summary>A log level of Fatal. You should be writing log statements with this level that
        /// indicates an unforseen application level error that will most likely result in the system going down.</summary>
        Fatal
    }
}
