namespace ZalviRen.nLight.Logging
{
    /// <summary>
    /// Log levels.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Ordered by severity, from the most detailed to the most severe.
        /// </summary>
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
