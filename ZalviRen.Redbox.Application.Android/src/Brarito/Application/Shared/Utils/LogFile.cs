/*
 * Writes the application event log, a text file in the personal folder. Each append adds one
 * formatted entry, the whole file can be read back, and older files with the same prefix can be
 * pruned. The constructor only builds the path. CreateIfNotExists is a separate call, though an
 * append creates the file anyway. ReadAllAsync needs the file to exist, since StreamReader throws
 * when it is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

/*
 A helper class for writing text files.
 */
namespace ZalviRen.Brarito.Application.Shared.Utils
{
    public class LogFile
    {
        private string _filePath;
        private string _folderPath;
        public string LogFilePath => _filePath;

        public LogFile()
        {
            _folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // AddDays(-1) puts the previous day's date in the file name.
            _filePath = Path.Combine(_folderPath, String.Format("ApplicationEventLog{0}.txt", DateTime.Now.AddDays(-1).ToString("yy-MM-dd")));
        }

        public void CreateIfNotExists()
        {
            if (!File.Exists(_filePath))
            {
                File.Create(_filePath).Dispose();
            }
        }

        public void DeleteOldLogs(int dayOffset)
        {
            if (dayOffset >= 0)
                throw new ArgumentException("Must be a negative number", "dayOffset");

            //get all the directories that we care about
            var diagnosticsList = Directory.EnumerateFiles(_folderPath).Where(lf => Path.GetFileName(lf).StartsWith("ApplicationEventLog"));

            foreach (var log in diagnosticsList)
            {
                var logfile = Path.Combine(_folderPath, log);
                var fileDetails = new FileInfo(logfile);
                // The threshold is recomputed for each file and compared with the full creation
                // time. With -7, a file exactly seven days old survives until the current time of
                // day passes its creation time.
                var minThresholdDate = DateTime.Now.AddDays(dayOffset);

                if (fileDetails.CreationTime < minThresholdDate)
                    File.Delete(logfile);
            }
        }

        public async Task<string> ReadAllAsync()
        {
            var output = string.Empty;

            using (var reader = new StreamReader(_filePath))
                output = await reader.ReadToEndAsync().ConfigureAwait(false);

            return output;
        }

        public async Task AppendMessageAsync(string message, string category = "")
        {
            // Nothing is written while a debugger is attached. ApplicationEventListener still
            // prints to the console in that case.
            if (System.Diagnostics.Debugger.IsAttached)
                return;

            // The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss form. Each entry starts with a
            // newline and WriteLineAsync ends it with another, and the default category shows as
            // "Category:  | ".
            var output = String.Format("{0}Date: {1} | Category: {2} | Message: {3}", Environment.NewLine, DateTime.Now.ToString("s"), category, message);

            using (var streamWriter = new StreamWriter(_filePath, true))
                await streamWriter.WriteLineAsync(output).ConfigureAwait(false);
        }
    }
}
