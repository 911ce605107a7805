// Stand-in for the Android API (Android.Webkit.MimeTypeMap), not Android: the MIME types of the file extensions
// that the Redbox program shares (its reports are PDFs).
using System.Collections.Generic;

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
        {
            { "pdf", "application/pdf" },
            { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>
        /// The MIME type of a lower-case extension without its dot, or null when it is not known.
        /// </summary>
        public string GetMimeTypeFromExtension(string extension)
        {
            return MimeTypes.TryGetValue(extension, out var mimeType) ? mimeType : null;
        }
    }
}
