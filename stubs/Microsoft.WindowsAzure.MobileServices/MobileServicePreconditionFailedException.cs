// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServicePreconditionFailedException of the
// mobile-apps client library (not served by NuGet for net10.0).
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// Thrown when the service answers 412: the row changed on the server since the version the
    /// client sent. Value holds the server's copy of the row.
    /// </summary>
    public class MobileServicePreconditionFailedException : MobileServiceInvalidOperationException
    {
        public MobileServicePreconditionFailedException(MobileServiceInvalidOperationException source, JObject value)
            : base(source.Message, source.Request, source.Response, value)
        {
        }
    }
}
