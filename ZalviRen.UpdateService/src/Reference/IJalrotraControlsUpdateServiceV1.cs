namespace ZalviRen.UpdateService.Reference
{
    using Microsoft.Rest;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// REST client of the update service (version 1 of its API). Every operation sends one HTTP
    /// request below BaseUri and hands back the response with its deserialized body.
    /// </summary>
    public partial interface IJalrotraControlsUpdateServiceV1 : System.IDisposable
    {
        /// <summary>
        /// Gets a list of distinct update paths (GET V1/Updates).
        /// </summary>
        Task<HttpOperationResponse<IList<string>>> V1UpdatesGetWithHttpMessagesAsync(Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Lists channels for a given namespace (GET V1/Updates/{namespace}).
        /// </summary>
        Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceGetWithHttpMessagesAsync(string namespaceParameter, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Lists products for a given namespace/channel (GET V1/Updates/{namespace}/{channel}).
        /// </summary>
        Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelGetWithHttpMessagesAsync(string namespaceParameter, string channel, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Lists components for a given namespace/channel/product.
        /// </summary>
        Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelByProductGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Lists versions for a given namespace/channel/product/component.
        /// </summary>
        Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelByProductByComponentGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Lists update files for a given namespace/channel/product/component/version.
        /// </summary>
        Task<HttpOperationResponse<IList<string>>> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, string updateVersion, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Gets the specified update file, if it exists. The file content is left in the
        /// response for the caller to read.
        /// </summary>
        Task<HttpOperationResponse> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Creates an update document with the provided file name.
        /// </summary>
        Task<HttpOperationResponse<object>> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFilePostWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile, string data, string key = default(string), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Gets a dependencies file.
        /// </summary>
        Task<HttpOperationResponse<object>> V1UpdatesByNamespaceByChannelByProductDependenciesGetWithHttpMessagesAsync(string namespaceParameter, string channel, string product, bool? recursive = default(bool?), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Creates a new dependencies file.
        /// </summary>
        Task<HttpOperationResponse<object>> V1UpdatesByNamespaceByChannelByProductDependenciesPostWithHttpMessagesAsync(string namespaceParameter, string channel, string product, string data, bool? recursive = default(bool?), string key = default(string), Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default(CancellationToken));
    }
}
