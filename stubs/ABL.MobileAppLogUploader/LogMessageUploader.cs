// Stand-in for ABL.MobileAppLogUploader.LogMessageUploader, the company log uploader (not served by
// NuGet) that ApplicationController.SendDiagnostics calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ABL.MobileAppLogUploader
{
    /// <summary>
    /// Writes a log to blob storage through a SAS URI of a container: the log goes up as block
    /// blobs named "{app}/{correlation id}/{UTC time}-{part}.json", each at most the size limit the
    /// cloud gave (in MB), so a longer log is split into parts. Progress is reported after each
    /// part; a refused upload throws HttpRequestException.
    /// </summary>
    public class LogMessageUploader
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly string _appName;
        private readonly string _correlationId;
        private readonly Uri _containerSasUri;
        private readonly int _maxPartBytes;

        public LogMessageUploader(string appName, string correlationId, string sasUri, int fileSizeLimitMB)
        {
            if (string.IsNullOrEmpty(sasUri))
            {
                throw new ArgumentException("A SAS URI is required.", nameof(sasUri));
            }
            if (fileSizeLimitMB <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(fileSizeLimitMB), fileSizeLimitMB, "The size limit must be positive.");
            }
            _appName = appName;
            _correlationId = correlationId;
            _containerSasUri = new Uri(sasUri, UriKind.Absolute);
            _maxPartBytes = fileSizeLimitMB * 1024 * 1024;
        }

        public event EventHandler<UploadProgressEventArgs> UploadProgressHandler;

        public event EventHandler UploadCompletedHandler;

        public async Task WriteToBlobStorage(string log)
        {
            var parts = Split(Encoding.UTF8.GetBytes(log ?? string.Empty));
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            for (var i = 0; i < parts.Count; i++)
            {
                var request = new HttpRequestMessage(HttpMethod.Put, BlobUri(string.Format(CultureInfo.InvariantCulture, "{0}-{1:D3}.json", stamp, i + 1)));
                request.Headers.Add("x-ms-blob-type", "BlockBlob");
                request.Content = new ByteArrayContent(parts[i]);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                }
                UploadProgressHandler?.Invoke(this, new UploadProgressEventArgs((i + 1) * 100 / parts.Count));
            }
            UploadCompletedHandler?.Invoke(this, EventArgs.Empty);
        }

        private Uri BlobUri(string fileName)
        {
            var builder = new UriBuilder(_containerSasUri);
            var segments = new[] { _appName, _correlationId, fileName }.Where(s => !string.IsNullOrEmpty(s)).Select(Uri.EscapeDataString);
            builder.Path = builder.Path.TrimEnd('/') + "/" + string.Join("/", segments);
            return builder.Uri;
        }

        /// <summary>
        /// Cuts the bytes into parts of at most the size limit, never inside a UTF-8 character.
        /// </summary>
        private List<byte[]> Split(byte[] bytes)
        {
            var parts = new List<byte[]>();
            var start = 0;
            do
            {
                var end = Math.Min(start + _maxPartBytes, bytes.Length);
                while (end < bytes.Length && end > start + 1 && (bytes[end] & 0xC0) == 0x80)
                {
                    end--;
                }
                parts.Add(bytes.AsSpan(start, end - start).ToArray());
                start = end;
            }
            while (start < bytes.Length);
            return parts;
        }
    }
}
