/*
 * Holds a log upload URI and a per-file size limit in megabytes, read from JSON.
 */
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application
{
    public class LogAccessInfo
    {
        [JsonProperty("uri")]
        public string UriSas { get; set; }

        [JsonProperty("fileSizeLimitMB")]
        public int FileSize { get; set; }
    }
}
