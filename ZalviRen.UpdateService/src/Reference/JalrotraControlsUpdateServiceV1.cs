namespace ZalviRen.UpdateService.Reference
{
    using Microsoft.Rest;
    using Microsoft.Rest.Serialization;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// REST client of the update service (version 1 of its API). Each operation sends one HTTP
    /// request to a path below BaseUri ("V1/Updates/{namespace}/{channel}/..."), checks for a 200
    /// answer and deserializes the JSON body with Newtonsoft. Any other status code throws an
    /// <see cref="HttpOperationException"/> that carries the request and the response.
    /// </summary>
    public partial class JalrotraControlsUpdateServiceV1 : ServiceClient<JalrotraControlsUpdateServiceV1>, IJalrotraControlsUpdateServiceV1
    {
        /// <summary>
        /// The base URI of the service.
        /// </summary>
        public System.Uri BaseUri { get; set; }

        /// <summary>
        /// Gets or sets json serialization settings.
        /// </summary>
        public JsonSerializerSettings SerializationSettings { get; private set; }

        /// <summary>
        /// Gets or sets json deserialization settings.
        /// </summary>
        public JsonSerializerSettings DeserializationSettings { get; private set; }

        /// <summary>
        /// Initializes a new instance of the JalrotraControlsUpdateServiceV1 class.
        /// </summary>
        /// <param name='handlers'>
        /// Optional. The delegating handlers to add to the http client pipeline.
        /// </param>
        protected JalrotraControlsUpdateServiceV1(params DelegatingHandler[] handlers) : base(handlers)
        {
            Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the JalrotraControlsUpdateServiceV1 class.
        /// </summary>
        /// <param name='baseUri'>
        /// Required. The base URI of the service.
        /// </param>
        /// <param name='handlers'>
        /// Optional. The delegating handlers to add to the http client pipeline.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when a required parameter is null
        /// </exception>
        public JalrotraControlsUpdateServiceV1(System.Uri baseUri, params DelegatingHandler[] handlers) : this(handlers)
        {
            if (baseUri == null)
            {
                throw new System.ArgumentNullException("baseUri");
            }
            BaseUri = baseUri;
        }

        /// <summary>
        /// Sets the JSON settings used for request bodies, query values and responses.
        /// </summary>
        private void Initialize()
        {
            SerializationSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                ContractResolver = new ReadOnlyJsonContractResolver(),
                Converters = new List<JsonConverter>
                    {
                        new Iso8601TimeSpanConverter()
                    }
            };
            DeserializationSettings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                ContractResolver = new ReadOnlyJsonContractResolver(),
                Converters = new List<JsonConverter>
                    {
                        new Iso8601TimeSpanConverter()
                    }
            };
        }

        /// <summary>
        /// Gets a list of distinct update paths (GET V1/Updates).
        /// </summary>
        public async Task<HttpOperationResponse<IList<string>>> V1UpdatesGetWithHttpMessagesAsync(Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await SendAndDeserializeAsync<IList<string>>("V1UpdatesGet", HttpMethod.Get, new string[0], null, null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists channels for a given namespace (GET V1/Updates/{namespace}).
        /// </summary>
        public async Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceGetWithHttpMessagesAsync(string namespaceParameter, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            return await SendAndDeserializeAsync<IList<string>>("V1UpdatesByNamespaceGet", HttpMethod.Get, new[] { namespaceParameter }, Query(recursive, null), null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists products for a given namespace/channel (GET V1/Updates/{namespace}/{channel}).
        /// </summary>
        public async Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelGetWithHttpMessagesAsync(string namespaceParameter, string channel, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            return await SendAndDeserializeAsync<IList<string>>("V1UpdatesByNamespaceByChannelGet", HttpMethod.Get, new[] { namespaceParameter, channel }, Query(recursive, null), null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists components for a given namespace/channel/product
        /// (GET V1/Updates/{namespace}/{channel}/{product}).
        /// </summary>
        public async Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelByProductGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            Require(product, "product");
            return await SendAndDeserializeAsync<IList<string>>("V1UpdatesByNamespaceByChannelByProductGet", HttpMethod.Get, new[] { namespaceParameter, channel, product }, Query(recursive, null), null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists versions for a given namespace/channel/product/component
        /// (GET V1/Updates/{namespace}/{channel}/{product}/{component}).
        /// </summary>
        public async Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelByProductByComponentGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            Require(product, "product");
            Require(component, "component");
            return await SendAndDeserializeAsync<IList<string>>("V1UpdatesByNamespaceByChannelByProductByComponentGet", HttpMethod.Get, new[] { namespaceParameter, channel, product, component }, Query(recursive, null), null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists update files for a given namespace/channel/product/component/version
        /// (GET V1/Updates/{namespace}/{channel}/{product}/{component}/{updateVersion}).
        /// </summary>
        public async Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, string updateVersion, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            Require(product, "product");
            Require(component, "component");
            Require(updateVersion, "updateVersion");
            return await SendAndDeserializeAsync<IList<string>>("V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGet", HttpMethod.Get, new[] { namespaceParameter, channel, product, component, updateVersion }, Query(recursive, null), null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the specified update file, if it exists
        /// (GET V1/Updates/{namespace}/{channel}/{product}/{component}/{updateVersion}/{updateFile}).
        /// The body is not read here: the file content stays in Response.Content for the caller.
        /// </summary>
        public async Task<HttpOperationResponse> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            Require(product, "product");
            Require(component, "component");
            Require(updateVersion, "updateVersion");
            Require(updateFile, "updateFile");
            var _result = new HttpOperationResponse();
            await SendAsync(_result, "V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGet", HttpMethod.Get, new[] { namespaceParameter, channel, product, component, updateVersion, updateFile }, null, null, customHeaders, cancellationToken).ConfigureAwait(false);
            return _result;
        }

        /// <summary>
        /// Creates an update document with the provided file name
        /// (POST V1/Updates/{namespace}/{channel}/{product}/{component}/{updateVersion}/{updateFile}?key=).
        /// </summary>
        public async Task<HttpOperationResponse<object>> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFilePostWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile, string data, string key = default(string), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            Require(product, "product");
            Require(component, "component");
            Require(updateVersion, "updateVersion");
            Require(updateFile, "updateFile");
            Require(data, "data");
            return await SendAndDeserializeAsync<object>("V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFilePost", HttpMethod.Post, new[] { namespaceParameter, channel, product, component, updateVersion, updateFile }, Query(null, key), data, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a dependencies file (GET V1/Updates/{namespace}/{channel}/{product}/Dependencies).
        /// The body is returned as parsed JSON.
        /// </summary>
        public async Task<HttpOperationResponse<object>> V1UpdatesByNamespaceByChannelByProductDependenciesGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            Require(product, "product");
            return await SendAndDeserializeAsync<object>("V1UpdatesByNamespaceByChannelByProductDependenciesGet", HttpMethod.Get, new[] { namespaceParameter, channel, product, DependenciesSegment }, Query(recursive, null), null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a new dependencies file
        /// (POST V1/Updates/{namespace}/{channel}/{product}/Dependencies?recursive=&amp;key=).
        /// </summary>
        public async Task<HttpOperationResponse<object>> V1UpdatesByNamespaceByChannelByProductDependenciesPostWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string data, bool? recursive = default(bool?), string key = default(string), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Require(namespaceParameter, "namespaceParameter");
            Require(channel, "channel");
            Require(product, "product");
            Require(data, "data");
            return await SendAndDeserializeAsync<object>("V1UpdatesByNamespaceByChannelByProductDependenciesPost", HttpMethod.Post, new[] { namespaceParameter, channel, product, DependenciesSegment }, Query(recursive, key), data, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Throws the client runtime's validation error for a missing required parameter.
        /// </summary>
        private static void Require(string value, string name)
        {
            if (value == null)
            {
                throw new ValidationException(ValidationRules.CannotBeNull, name);
            }
        }

        /// <summary>
        /// Builds the query string parts for the optional parameters that were given.
        /// </summary>
        private List<string> Query(bool? recursive, string key)
        {
            var _queryParameters = new List<string>();
            if (recursive != null)
            {
                _queryParameters.Add(string.Format("recursive={0}", System.Uri.EscapeDataString(SafeJsonConvert.SerializeObject(recursive, SerializationSettings).Trim('"'))));
            }
            if (key != null)
            {
                _queryParameters.Add(string.Format("key={0}", System.Uri.EscapeDataString(key)));
            }
            return _queryParameters;
        }

        /// <summary>
        /// Sends the request and deserializes the JSON body of the 200 answer into T.
        /// </summary>
        private async Task<HttpOperationResponse<T>> SendAndDeserializeAsync<T>(string operationName, HttpMethod method, string[] pathSegments, List<string> queryParameters, string data, Dictionary<string, List<string>> customHeaders, CancellationToken cancellationToken)
        {
            var _result = new HttpOperationResponse<T>();
            await SendAsync(_result, operationName, method, pathSegments, queryParameters, data, customHeaders, cancellationToken).ConfigureAwait(false);
            string _responseContent = await _result.Response.Content.ReadAsStringAsync().ConfigureAwait(false);
            try
            {
                _result.Body = SafeJsonConvert.DeserializeObject<T>(_responseContent, DeserializationSettings);
            }
            catch (JsonException ex)
            {
                _result.Request.Dispose();
                _result.Response.Dispose();
                throw new SerializationException("Unable to deserialize the response.", _responseContent, ex);
            }
            return _result;
        }

        /// <summary>
        /// Sends one request to BaseUri + "V1/Updates/" + the escaped path segments, and puts the
        /// request and the response on the result. A status other than 200 OK throws an
        /// HttpOperationException holding both, with the response text as its body.
        /// </summary>
        private async Task SendAsync(HttpOperationResponse result, string operationName, HttpMethod method, string[] pathSegments, List<string> queryParameters, string data, Dictionary<string, List<string>> customHeaders, CancellationToken cancellationToken)
        {
            if (BaseUri == null)
            {
                throw new ValidationException(ValidationRules.CannotBeNull, "this.BaseUri");
            }

            // Tracing
            bool _shouldTrace = ServiceClientTracing.IsEnabled;
            string _invocationId = null;
            if (_shouldTrace)
            {
                _invocationId = ServiceClientTracing.NextInvocationId.ToString();
                var tracingParameters = new Dictionary<string, object>();
                tracingParameters.Add("pathSegments", pathSegments);
                tracingParameters.Add("data", data);
                tracingParameters.Add("cancellationToken", cancellationToken);
                ServiceClientTracing.Enter(_invocationId, this, operationName, tracingParameters);
            }

            // Construct URL
            var _baseUrl = BaseUri.AbsoluteUri;
            var _url = _baseUrl + (_baseUrl.EndsWith("/") ? "" : "/") + UpdatesPath;
            foreach (var segment in pathSegments)
            {
                _url += "/" + System.Uri.EscapeDataString(segment);
            }
            if (queryParameters != null && queryParameters.Count > 0)
            {
                _url += "?" + string.Join("&", queryParameters);
            }

            // Create HTTP transport objects
            var _httpRequest = new HttpRequestMessage();
            HttpResponseMessage _httpResponse = null;
            _httpRequest.Method = method;
            _httpRequest.RequestUri = new System.Uri(_url);

            // Set Headers
            if (customHeaders != null)
            {
                foreach (var _header in customHeaders)
                {
                    if (_httpRequest.Headers.Contains(_header.Key))
                    {
                        _httpRequest.Headers.Remove(_header.Key);
                    }
                    _httpRequest.Headers.TryAddWithoutValidation(_header.Key, _header.Value);
                }
            }

            // Serialize Request
            string _requestContent = null;
            if (data != null)
            {
                _requestContent = SafeJsonConvert.SerializeObject(data, SerializationSettings);
                _httpRequest.Content = new StringContent(_requestContent, System.Text.Encoding.UTF8);
                _httpRequest.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");
            }

            // Send Request
            if (_shouldTrace)
            {
                ServiceClientTracing.SendRequest(_invocationId, _httpRequest);
            }
            cancellationToken.ThrowIfCancellationRequested();
            _httpResponse = await HttpClient.SendAsync(_httpRequest, cancellationToken).ConfigureAwait(false);
            if (_shouldTrace)
            {
                ServiceClientTracing.ReceiveResponse(_invocationId, _httpResponse);
            }
            HttpStatusCode _statusCode = _httpResponse.StatusCode;
            cancellationToken.ThrowIfCancellationRequested();
            if ((int)_statusCode != 200)
            {
                var ex = new HttpOperationException(string.Format("Operation returned an invalid status code '{0}'", _statusCode));
                string _responseContent = _httpResponse.Content != null
                    ? await _httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false)
                    : string.Empty;
                ex.Request = new HttpRequestMessageWrapper(_httpRequest, _requestContent);
                ex.Response = new HttpResponseMessageWrapper(_httpResponse, _responseContent);
                ex.Body = _responseContent;
                if (_shouldTrace)
                {
                    ServiceClientTracing.Error(_invocationId, ex);
                }
                _httpRequest.Dispose();
                _httpResponse.Dispose();
                throw ex;
            }

            // Create Result
            result.Request = _httpRequest;
            result.Response = _httpResponse;
            if (_shouldTrace)
            {
                ServiceClientTracing.Exit(_invocationId, result);
            }
        }

        /// <summary>
        /// Path of the update operations below the base URI.
        /// </summary>
        private const string UpdatesPath = "V1/Updates";

        /// <summary>
        /// Literal path segment of the dependencies-file operations.
        /// </summary>
        private const string DependenciesSegment = "Dependencies";
    }
}
