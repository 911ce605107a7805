/*
 * Log severities in rising order, with Trace the lowest (0) and Fatal the highest (5).
 */
namespace ZalviRen.Utils.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
    }
}
