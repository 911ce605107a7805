// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServiceJsonSerializerSettings of the
// mobile-apps client library (not served by NuGet for net10.0).
using Newtonsoft.Json;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// The JSON settings the client uses for rows and API results.
    /// </summary>
    public class MobileServiceJsonSerializerSettings : JsonSerializerSettings
    {
        public MobileServiceJsonSerializerSettings()
        {
            ContractResolver = new MobileServiceContractResolver();
            DateTimeZoneHandling = DateTimeZoneHandling.Utc;
            NullValueHandling = NullValueHandling.Include;
            ObjectCreationHandling = ObjectCreationHandling.Replace;
            DateParseHandling = DateParseHandling.None;
        }

        /// <summary>
        /// The resolver, typed so callers can ask it for table names.
        /// </summary>
        public new MobileServiceContractResolver ContractResolver
        {
            get { return (MobileServiceContractResolver)base.ContractResolver; }
            set { base.ContractResolver = value; }
        }
    }
}
