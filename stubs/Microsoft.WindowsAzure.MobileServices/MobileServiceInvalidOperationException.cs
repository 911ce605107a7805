// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServiceInvalidOperationException of the
// mobile-apps client library (not served by NuGet for net10.0).
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// Thrown when the service answers a request with an error status. The request and the
    /// response (with its content still readable) are kept, and Value holds the JSON object the
    /// service sent back, if any.
    /// </summary>
    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        public MobileServiceInvalidOperationException(string message, HttpRequestMessage request, HttpResponseMessage response)
            : this(message, request, response, null)
        {
        }

        public MobileServiceInvalidOperationException(string message, HttpRequestMessage request, HttpResponseMessage response, JObject value)
            : base(message)
        {
            Request = request;
            Response = response;
            Value = value;
        }

        public HttpRequestMessage Request { get; private set; }

        public HttpResponseMessage Response { get; private set; }

        public JObject Value { get; private set; }
    }
}
