/*
 * Manages the plain-text event log files in the app's Personal folder. Each instance targets one
 * file, named from the day before it was constructed, and appends timestamped entries to it.
 * DeleteOldLogs removes event-log files in that folder by creation time, and ReadAllAsync returns
 * the whole current file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.OnRamp.Application.Shared.Utils
{
    public class LogFile
    {
        private string _filePath;
        public string LogFilePath
        {
            get { return _filePath; }
        }
        private string _folderPath;
        public LogFile()
        {
            _folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The name is "ApplicationEventLog" followed by yesterday's date as yy-MM-dd and
            // ".txt". It is fixed for the life of the instance.
            _filePath = Path.Combine(_folderPath, string.Format("ApplicationEventLog{0}.txt", DateTime.Now.AddDays(-1).ToString("yy-MM-dd")));
        }
        /// <summary>
        /// Creates a file if not exists
        /// </summary>

        public void CreateIfNotExists()
        {
            if (File.Exists(_filePath) == false)
                File.Create(_filePath).Dispose();
        }

        /// <summary>
        /// clean up older logs by given day
        /// </summary>
        /// <param name="dayOffset"></param>
        public void DeleteOldLogs(int dayOffset)
        {
            // Zero or a positive offset throws. An offset of -7 deletes event-log files created
            // more than seven days before now.
            if (dayOffset >= 0)
                throw new ArgumentException("Must be a negative number", "dayOffset");

            var logFiles = Directory.EnumerateFiles(_folderPath).Where(lf => Path.GetFileName(lf).StartsWith("ApplicationEventLog")).ToList();
            foreach (var files in logFiles)
            {
                // EnumerateFiles yields full paths, so Path.Combine returns each entry unchanged.
                var filePath = Path.Combine(_folderPath, files);
                var f = new FileInfo(filePath);
                var cleanupDateTime = DateTime.Now.AddDays(dayOffset);
                if (f.CreationTime < cleanupDateTime)
                    File.Delete(filePath);
            }
        }
        public async Task<string> ReadAllAsync()
        {
            var logText = string.Empty;
            using (var streamReader = new StreamReader(_filePath))
            {
                logText = await streamReader.ReadToEndAsync().ConfigureAwait(false);
            }
            return logText;
        }
        public async Task AppendMessageAsync(string message, string category = "")
        {
            // While a debugger is attached, nothing is written to the file.
            if (Debugger.IsAttached)
                return;

            // The leading newline plus WriteLineAsync puts a blank line before each entry. An
            // entry reads "Date: <sortable timestamp> | Category: <category> | Message:
            // <message>", with an empty category when none is given.
            var logMessage = string.Format("{0}Date: {1} | Category: {2} | Message: {3}", Environment.NewLine, DateTime.Now.ToString("s"), category, message);
            // Opening with append true creates the file if it is missing and adds to the end
            // otherwise.
            using (var streamWriter = new StreamWriter(_filePath, true))
            {
                await streamWriter.WriteLineAsync(logMessage).ConfigureAwait(false);
            }
        }
    }
}
