/*
 * Keeps a daily diagnostics text file in a given folder, appends lines to it and deletes older
 * files that share its name prefix. The constructor builds the path and creates the empty file
 * once. Every append then goes to the file named for the day the object was made.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Brarito.Application.Shared
{
    public class DiagnosticsFile
    {
        private string _filePath;
        private string _folderPath;
        public string DiagnosticsFilePath => _filePath;

        [Obsolete("The included folder path causes access violations on Android and iOS")]
        public DiagnosticsFile()
        {
            _folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            Initialize(_folderPath);
        }

        public DiagnosticsFile(string diagnosticsDirectoryPath)
        {
            Initialize(diagnosticsDirectoryPath);
        }

        private void Initialize(string diagnosticsDirectoryPath)
        {
            _folderPath = diagnosticsDirectoryPath;

            // The "yy-MM-dd" format gives a two-digit year, month and day, so each day gets a new
            // file name.
            _filePath = Path.Combine(_folderPath, string.Format("ApplicationDiagnosticsLog{0}.txt", DateTime.Now.ToString("yy-MM-dd")));

            CreateIfNotExists();
        }

        private void CreateIfNotExists()
        {
            if (!File.Exists(_filePath))
            {
                File.Create(_filePath).Dispose();
            }
        }

        public void DeleteOldLogs(int dayOffset)
        {
            // Only negative offsets are accepted. For example, -7 keeps files created within
            // roughly the last week.
            if (dayOffset >= 0)
                throw new ArgumentException("Must be a negative number", "dayOffset");

            //get all the directories that we care about
            var diagnosticsList = Directory.EnumerateFiles(_folderPath);

            var minThresholdDate = DateTime.Now.AddDays(dayOffset);

            // The file's creation date is taken at midnight and compared against now minus the
            // offset. With -7, a file created exactly seven days ago is deleted whatever its time
            // of day. Files are matched by name prefix, not by the date in their name.
            var tobeDeleted = diagnosticsList.Where(lf => Path.GetFileName(lf).StartsWith("ApplicationDiagnosticsLog") && new FileInfo(lf).CreationTime.Date < minThresholdDate);

            foreach (var log in tobeDeleted)
            {
                var logfile = Path.Combine(_folderPath, log);
                File.Delete(logfile);
            }
        }

        public async Task AppendDataAsync(string data)
        {
            using (StreamWriter streamWriter = new StreamWriter(_filePath, true))
                await streamWriter.WriteLineAsync(data + Environment.NewLine).ConfigureAwait(false);
        }
    }
}
