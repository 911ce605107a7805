// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServiceClient of the mobile-apps client
// library (not served by NuGet for net10.0). It talks to the service at the URI it is given, over
// HttpClient, and keeps offline tables in the local store handed to its SyncContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// Client of a mobile-apps service: custom APIs under "api/", tables under "tables/", sign-in
    /// under ".auth/login/", and offline sync tables.
    /// </summary>
    public class MobileServiceClient : IDisposable
    {
        private const string ApiVersionHeader = "ZUMO-API-VERSION";
        private const string ApiVersion = "2.0.0";
        private const string AuthHeader = "X-ZUMO-AUTH";

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Creates a client of the service at mobileAppUri. The handlers form the HTTP pipeline:
        /// every one but the last must be a DelegatingHandler.
        /// </summary>
        public MobileServiceClient(string mobileAppUri, params HttpMessageHandler[] handlers)
            : this(new Uri(mobileAppUri ?? throw new ArgumentNullException(nameof(mobileAppUri)), UriKind.Absolute), handlers)
        {
        }

        public MobileServiceClient(Uri mobileAppUri, params HttpMessageHandler[] handlers)
        {
            if (mobileAppUri == null)
            {
                throw new ArgumentNullException(nameof(mobileAppUri));
            }
            MobileAppUri = mobileAppUri.AbsoluteUri.EndsWith("/") ? mobileAppUri : new Uri(mobileAppUri.AbsoluteUri + "/");
            SerializerSettings = new MobileServiceJsonSerializerSettings();
            _httpClient = new HttpClient(CreatePipeline(handlers));
            SyncContext = new MobileServiceSyncContext(this);
        }

        /// <summary>
        /// Base address of the service, always ending in "/".
        /// </summary>
        public Uri MobileAppUri { get; private set; }

        /// <summary>
        /// The user LoginAsync signed in; null while nobody is signed in.
        /// </summary>
        public MobileServiceUser CurrentUser { get; set; }

        public MobileServiceJsonSerializerSettings SerializerSettings { get; set; }

        public IMobileServiceSyncContext SyncContext { get; private set; }

        /// <summary>
        /// Gets the offline table of T, kept in the local store of the SyncContext.
        /// </summary>
        public IMobileServiceSyncTable<T> GetSyncTable<T>()
        {
            var tableName = SerializerSettings.ContractResolver.ResolveTableName(typeof(T));
            return new MobileServiceSyncTable<T>(tableName, (MobileServiceSyncContext)SyncContext, this);
        }

        /// <summary>
        /// POSTs to the custom API and returns its JSON answer.
        /// </summary>
        public Task<JToken> InvokeApiAsync(string apiName, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeApiAsync(apiName, null, HttpMethod.Post, null, cancellationToken);
        }

        /// <summary>
        /// POSTs the body to the custom API and returns its JSON answer.
        /// </summary>
        public Task<JToken> InvokeApiAsync(string apiName, JToken body, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeApiAsync(apiName, body, HttpMethod.Post, null, cancellationToken);
        }

        /// <summary>
        /// Calls the custom API with the given method and query parameters and returns its JSON
        /// answer.
        /// </summary>
        public Task<JToken> InvokeApiAsync(string apiName, HttpMethod method, IDictionary<string, string> parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeApiAsync(apiName, null, method, parameters, cancellationToken);
        }

        public async Task<JToken> InvokeApiAsync(string apiName, JToken body, HttpMethod method, IDictionary<string, string> parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            var content = await SendAsync(method, ApiPath(apiName), parameters, body, null, cancellationToken).ConfigureAwait(false);
            return MobileServiceJson.Parse(content);
        }

        /// <summary>
        /// POSTs to the custom API and reads its JSON answer as T.
        /// </summary>
        public Task<T> InvokeApiAsync<T>(string apiName, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeApiAsync<T>(apiName, HttpMethod.Post, null, cancellationToken);
        }

        /// <summary>
        /// Calls the custom API with the given method and query parameters and reads its JSON
        /// answer as T.
        /// </summary>
        public async Task<T> InvokeApiAsync<T>(string apiName, HttpMethod method, IDictionary<string, string> parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            var content = await SendAsync(method, ApiPath(apiName), parameters, null, null, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(content))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(content, SerializerSettings);
        }

        /// <summary>
        /// Hands the identity provider's token to the service, which answers with its own
        /// authentication token and the user id. Until that succeeds CurrentUser stays as it was.
        /// </summary>
        public async Task<MobileServiceUser> LoginAsync(MobileServiceAuthenticationProvider provider, JObject token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }
            var content = await SendAsync(HttpMethod.Post, ".auth/login/" + ProviderPath(provider), null, token, null, CancellationToken.None).ConfigureAwait(false);
            var answer = MobileServiceJson.Parse(content) as JObject;
            var authenticationToken = (string)answer?["authenticationToken"];
            var userId = (string)answer?["user"]?["userId"];
            if (authenticationToken == null || userId == null)
            {
                throw new InvalidOperationException("Invalid format of the authentication response.");
            }
            CurrentUser = new MobileServiceUser(userId) { MobileServiceAuthenticationToken = authenticationToken };
            return CurrentUser;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
            ((MobileServiceSyncContext)SyncContext).Dispose();
        }

        /// <summary>
        /// Sends one request to the service and returns the answer's text. An answer with an error
        /// status throws MobileServiceInvalidOperationException carrying the request, the response
        /// and the JSON object it held; a network failure throws HttpRequestException.
        /// </summary>
        internal async Task<string> SendAsync(HttpMethod method, string relativePath, IDictionary<string, string> parameters, JToken body, IDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            var uri = relativePath;
            if (parameters != null && parameters.Count > 0)
            {
                var query = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
                uri += (uri.Contains("?") ? "&" : "?") + query;
            }

            var request = new HttpRequestMessage(method, new Uri(MobileAppUri, uri));
            request.Headers.Add(ApiVersionHeader, ApiVersion);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (CurrentUser != null && CurrentUser.MobileServiceAuthenticationToken != null)
            {
                request.Headers.Add(AuthHeader, CurrentUser.MobileServiceAuthenticationToken);
            }
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var content = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                JObject value = null;
                string message = null;
                try
                {
                    value = MobileServiceJson.Parse(content) as JObject;
                    message = (string)value?["error"] ?? (string)value?["message"];
                }
                catch (JsonException)
                {
                    // A body that is not JSON leaves Value empty; the reason phrase is the message.
                }
                message = message ?? string.Format("The request could not be completed.  ({0})", response.ReasonPhrase);
                throw new MobileServiceInvalidOperationException(message, request, response, value);
            }
            return content;
        }

        private static string ApiPath(string apiName)
        {
            if (string.IsNullOrWhiteSpace(apiName))
            {
                throw new ArgumentException("An API name is required.", nameof(apiName));
            }
            return apiName.StartsWith("/") ? apiName.Substring(1) : "api/" + apiName;
        }

        private static string ProviderPath(MobileServiceAuthenticationProvider provider)
        {
            switch (provider)
            {
                case MobileServiceAuthenticationProvider.WindowsAzureActiveDirectory:
                    return "aad";
                default:
                    return provider.ToString().ToLowerInvariant();
            }
        }

        private static HttpMessageHandler CreatePipeline(HttpMessageHandler[] handlers)
        {
            if (handlers == null || handlers.Length == 0)
            {
                return new HttpClientHandler();
            }
            var pipeline = handlers[handlers.Length - 1];
            if (pipeline is DelegatingHandler last && last.InnerHandler == null)
            {
                last.InnerHandler = new HttpClientHandler();
            }
            for (var i = handlers.Length - 2; i >= 0; i--)
            {
                var handler = handlers[i] as DelegatingHandler;
                if (handler == null)
                {
                    throw new ArgumentException("All message handlers except the last must be of type DelegatingHandler.", nameof(handlers));
                }
                handler.InnerHandler = pipeline;
                pipeline = handler;
            }
            return pipeline;
        }
    }
}
