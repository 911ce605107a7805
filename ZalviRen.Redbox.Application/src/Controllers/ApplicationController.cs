/*
 * Handles the app frontend's requests for diagnostics and maintenance: reporting script errors,
 * saving logs to a file, sharing files and clearing the firmware cache. SendDiagnostics builds a
 * list of JSON-array strings: a header about the user and device, the buffered log lines split
 * into normal and exception entries, and optional session data. UploadLogs then fetches an upload
 * address and size limit and uploads each string separately under one correlation id. After that,
 * the session data and all buffered log lines are saved to a file and "diagnostics:sent" is sent
 * back. Failures are logged and tracked rather than thrown.
 */
using ZalviRen.Foundation;
using ZalviRen.Utils.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class ApplicationController : BaseController
    {
        public ApplicationController(App app) : base(app)
        {
        }

        public void ReportError(string errorMessage, string stackTrace, Dictionary<String,String> extraData)
        {
            App.LogJavascriptException(errorMessage, stackTrace, extraData);
        }

        public void SaveDiagnosticsToFile(string frontendMessages)
        {
            // A null separator concatenates the buffered entries directly, with nothing between
            // them.
            var joinedMessageList = string.Join(null, App.LogMessages);
            App.SaveDiagnosticsMessagesToFile(frontendMessages, joinedMessageList);
        }

        public async Task SendDiagnostics(string sessionRecordData)
        {
            try
            {
                var logList = new List<string>();
                // If there is no signed-in user name, the header reports "Anonymous". Any OS type
                // other than Android is labeled iOS.
                var logData = new LogData
                {
                    User = Models.UserInfo?.UserName ?? "Anonymous",
                    Environment = Configuration.EnvironmentName,
                    UserCloudId = Models.CurrentUserId.ToString(),
                    Version = App.ApplicationInfo.ApplicationVersion,
                    Build = App.ApplicationInfo.ApplicationBuildNumber,
                    Platform = App.ApplicationInfo.OsType == IApplicationInfoEnum.OsType.ANDROID ? "Android" : "iOS"
                }.ConvertToJsonArray();

                logList.Add(logData);
                if (App.LogMessages.Count > 0)
                {
                    // Each buffered entry whose text contains an "Exception" key goes to the
                    // exception list. For example, entries A, B (with an exception) and C yield
                    // "[A,C]" and then "[B]".
                    const string exceptionFilter = ",\"Exception\":\"";
                    var exceptionLogs = App.LogMessages.Where(s => s.Contains(exceptionFilter)).ToList();
                    var normalLogs = App.LogMessages.Where(s => !s.Contains(exceptionFilter)).ToList();
                    if (normalLogs.Count > 0)
                    {
                        // The entries are joined with commas inside brackets so that each upload
                        // is a single JSON array.
                        var messageList = "[" + string.Join(",", normalLogs) + "]";
                        logList.Add(messageList);
                    }
                    if (exceptionLogs.Count > 0)
                    {
                        var exceptionList = "[" + string.Join(",", exceptionLogs) + "]";
                        logList.Add(exceptionList);
                    }
                }

                // Session data is uploaded as its own entry and is skipped when blank, but it is
                // still passed to the file save below.
                if (!string.IsNullOrWhiteSpace(sessionRecordData))
                {
                    logList.Add(sessionRecordData);
                }

                // UploadLogs catches its own upload errors, so the file save and the reply still
                // run after a failed upload. Only failures while building the list, or in the file
                // save, reach the catch below.
                await UploadLogs(logList).ConfigureAwait(false);
                SaveDiagnosticsToFile(sessionRecordData);
                Respond("diagnostics:sent");
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, "Error while preparing and uploading logs");
                Log.ErrorException("Error preparing and uploading logs", e);
            }
        }

        public void ShareFile(string asBase64, string fileName)
        {
            // The callback sends whatever completion message the share action reports back to the
            // frontend through the error-reply call.
            App.ShareAction(asBase64, fileName, (completionMessage) => RespondWithError(completionMessage));
        }

        public void TestError()
        {
            Respond("application:testError");
        }

        private async Task UploadLogs(List<string> logsToUpload)
        {
            const string appName = "ClairityPro";
            // One id is generated per batch and sent to analytics with the version. The same id is
            // given to every uploader, so all entries from one send can be matched up.
            var correlationId = GetCorrelationId();

            AppAnalytics.TrackEvent(
                new Dictionary<string, string>
                {
                    { "correlationId", correlationId },
                    { "version", App.ApplicationInfo.ApplicationVersion }
                }
            );

            try
            {
                var logTokenResult = await App.Models.WebApi.GetLogUriAndFileSizeLimitMB().ConfigureAwait(false);
                // An empty address or a zero size limit stops the whole batch before anything is
                // uploaded.
                if (string.IsNullOrEmpty(logTokenResult.UriSas) || logTokenResult.FileSize == 0)
                {
                    Log.Error("Invalid log token");
                    AppAnalytics.TrackError("Failed to upload logs", "Invalid log token");
                    return;
                }
                for (var i = 0; i < logsToUpload.Count; i++)
                {
                    var log = logsToUpload[i];
                    Log.Debug($"Log upload: {i + 1} of {logsToUpload.Count}");
                    // A new uploader is created for each entry, and each entry is awaited before
                    // the next, so they go up in list order. An exception on one entry skips all
                    // the remaining ones.
                    var logFileUploader = new ABL.MobileAppLogUploader.LogMessageUploader(appName, correlationId, logTokenResult.UriSas, logTokenResult.FileSize);
                    logFileUploader.UploadProgressHandler += (sender, e) => Log.Debug($"Log upload progress: {e.PercentComplete}");
                    logFileUploader.UploadCompletedHandler += (sender, e) => Log.Debug("Log upload completed");
                    await logFileUploader.WriteToBlobStorage(log).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, "Error while uploading logs");
                Log.ErrorException("Error uploading logs", e);
            }
        }

        private static string GetCorrelationId()
        {
            return Guid.NewGuid().ToString();
        }

        public void ResetFirmwareCache()
        {
            AppAnalytics.TrackEvent();
            Models.FirmwareCache.ResetCache("nlair");
            // The reset result is reported using the firmware-cache-reset text from the app's
            // resources.
            RespondWithError("Reset complete", Resources.AppResources.FirmwareCacheReset);
        }
        
        /// <summary>
        /// This logger is shared by all instances and is created for the BaseController type.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<BaseController>();
        public class DiagnosticReportException : Exception
        {
            public DiagnosticReportException(string message) : base(message) { }
        }
        
        /// <summary>
        /// The JsonProperty names set the lower-camel keys in the uploaded header.
        /// ConvertToJsonArray wraps the single object in brackets so the header is an array like
        /// the log lists.
        /// </summary>
        private class LogData
        {
            [JsonProperty("user")] public string User { get; set; }
            [JsonProperty("environment")] public string Environment { get; set; }
            [JsonProperty("userCloudId")] public string UserCloudId { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("build")] public string Build { get; set; }
            [JsonProperty("platform")] public string Platform { get; set; }

            public string ConvertToJsonArray()
            {
                return "[" + JsonConvert.SerializeObject(this) + "]";
            }
        }
    }
}
