// Part of the stand-in for the mobile-apps client library (not served by NuGet for net10.0).
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// Reads JSON text as it is, leaving date strings as strings, so rows keep their exact values
    /// between the service, the local store and the typed objects.
    /// </summary>
    internal static class MobileServiceJson
    {
        public static JToken Parse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }
            using (var reader = new JsonTextReader(new StringReader(content)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.Load(reader);
            }
        }
    }
}
