// The host's part of what a phone gives the program, shared by both examples: a home folder with the
// Documents folder that Environment.SpecialFolder.MyDocuments names, and the program's log lines on
// standard error.
using System;
using System.IO;
using Serilog;
using Serilog.Events;

namespace Examples
{
    public static class Phone
    {
        private const string OutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// Makes <paramref name="dataFolder"/>/home the program's home, with its Documents folder.
        /// </summary>
        public static void GiveHome(string dataFolder)
        {
            var home = Path.Combine(dataFolder, "home");
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }

        /// <summary>
        /// Writes every line of the program's log to standard error, besides where the program's
        /// own logger sends it. Called again after the program configures its logger.
        /// </summary>
        public static void LogToStandardError()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Logger(Log.Logger)
                .WriteTo.Console(outputTemplate: OutputTemplate, standardErrorFromLevel: LogEventLevel.Verbose)
                .CreateLogger();
        }
    }
}
