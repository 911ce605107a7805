namespace ZalviRen.UpdateService.Reference
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Extension methods for JalrotraControlsUpdateServiceV1.
    /// </summary>
    public static class JalrotraControlsUpdateServiceV1Extensions
    {
            /// <summary>
            /// Gets a list of distinct update paths
            /// </summary>
            /// <remarks>
            /// Not intended for direct use, unless you already have a list of update paths.
            /// Again, intended for use by our update applications, to report back to IT
            /// the software versions in the field.
            ///
            /// Pass the output from this service call to
            /// `V1/Utility/LatestDistinctProduct` to get the latest versions of each update.
            ///
            /// </remarks>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            public static IList<string> V1UpdatesGet(this IJalrotraControlsUpdateServiceV1 operations)
            {
                // The call blocks the current thread until the HTTP call completes. Any exception
                // is rethrown as-is, because GetAwaiter().GetResult() does not wrap it in an
                // AggregateException.
                return operations.V1UpdatesGetAsync().GetAwaiter().GetResult();
            }

            /// <summary>
            /// Gets a list of distinct update paths
            /// </summary>
            /// <remarks>
            /// Not intended for direct use, unless you already have a list of update paths.
            /// Again, intended for use by our update applications, to report back to IT
            /// the software versions in the field.
            ///
            /// Pass the output from this service call to
            /// `V1/Utility/LatestDistinctProduct` to get the latest versions of each update.
            ///
            /// </remarks>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<IList<string>> V1UpdatesGetAsync(this IJalrotraControlsUpdateServiceV1 operations, CancellationToken cancellationToken = default(CancellationToken))
            {
                // The null argument means no custom headers. Disposing the response after reading
                // Body releases the HTTP resources, while the already deserialized list stays
                // usable.
                using (var _result = await operations.V1UpdatesGetWithHttpMessagesAsync(null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Gets the specified update file, if it exists.
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='updateVersion'>
            /// A version. 'Version' is required, and it should be immutable.
            /// '1' and '0.0.0.0' are both valid inputs, you can have a hundred
            /// releases under each version.
            /// </param>
            /// <param name='updateFile'>
            /// The file name. This will either be the update package or the dependencies file.
            /// If this file does not exist, a 400 HTTP error will be returned.
            /// </param>
            public static void V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGet(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile)
            {
                // The call blocks until the request completes. The response is disposed inside the
                // async method, so no file content reaches the caller from this path.
                operations.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGetAsync(namespaceParameter, channel, product, component, updateVersion, updateFile).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Gets the specified update file, if it exists.
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='updateVersion'>
            /// A version. 'Version' is required, and it should be immutable.
            /// '1' and '0.0.0.0' are both valid inputs, you can have a hundred
            /// releases under each version.
            /// </param>
            /// <param name='updateFile'>
            /// The file name. This will either be the update package or the dependencies file.
            /// If this file does not exist, a 400 HTTP error will be returned.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGetAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile, CancellationToken cancellationToken = default(CancellationToken))
            {
                (await operations.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGetWithHttpMessagesAsync(namespaceParameter, channel, product, component, updateVersion, updateFile, null, cancellationToken).ConfigureAwait(false)).Dispose();
            }

            /// <summary>
            /// Creates an update document with the provided file name.
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='updateVersion'>
            /// A version. 'Version' is required, and it should be immutable.
            /// '1' and '0.0.0.0' are both valid inputs, you can have a hundred
            /// releases under each version.
            /// </param>
            /// <param name='updateFile'>
            /// The file name. This will either be the update package or the dependencies file.
            /// If this file already exists, this operation will fail.
            /// </param>
            /// <param name='data'>
            /// The serialized artifact.
            /// </param>
            public static object V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFilePost(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile, string data, string key = default(string))
            {
                // This call blocks the thread. The repository adapter refuses writes, but this
                // client method still sends the request to the service.
                return operations.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFilePostAsync(namespaceParameter, channel, product, component, updateVersion, updateFile, data, key).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Creates an update document with the provided file name.
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='updateVersion'>
            /// A version. 'Version' is required, and it should be immutable.
            /// '1' and '0.0.0.0' are both valid inputs, you can have a hundred
            /// releases under each version.
            /// </param>
            /// <param name='updateFile'>
            /// The file name. This will either be the update package or the dependencies file.
            /// If this file already exists, this operation will fail.
            /// </param>
            /// <param name='data'>
            /// The serialized artifact.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<object> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFilePostAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, string updateVersion, string updateFile, string data, string key = default(string), CancellationToken cancellationToken = default(CancellationToken))
            {
                // key is optional and is forwarded as given. The response is disposed after Body
                // is read.
                using (var _result = await operations.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFilePostWithHttpMessagesAsync(namespaceParameter, channel, product, component, updateVersion, updateFile, data, key, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Gets a dependencies file
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='recursive'>
            /// Pass true to have this call also return any dependent dependencies files
            /// in the response as nested JSON objects
            /// </param>
            public static object V1UpdatesByNamespaceByChannelByProductDependenciesGet(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, bool? recursive = default(bool?))
            {
                // When recursive is null, it is passed through as null.
                return operations.V1UpdatesByNamespaceByChannelByProductDependenciesGetAsync(namespaceParameter, channel, product, recursive).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Gets a dependencies file
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='recursive'>
            /// Pass true to have this call also return any dependent dependencies files
            /// in the response as nested JSON objects
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<object> V1UpdatesByNamespaceByChannelByProductDependenciesGetAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, bool? recursive = default(bool?), CancellationToken cancellationToken = default(CancellationToken))
            {
                // The body is returned as an untyped object. The adapter casts it to JObject.
                using (var _result = await operations.V1UpdatesByNamespaceByChannelByProductDependenciesGetWithHttpMessagesAsync(namespaceParameter, channel, product, recursive, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Creates a new dependencies file.
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='recursive'>
            /// Pass true to have this call also return any dependent dependencies files
            /// in the response as nested JSON objects
            /// </param>
            /// <param name='key'>
            /// The key parameter is to allow dependencies to be static, so you can reference the newest
            /// version. If you just use the version number in the path, you'd need to update every
            /// manifest when you increment the available version of a major component. So set the key
            /// to "dependencies" or "master" or "current" or "latest" or whatever would make sense
            /// to reference whenever you want to get the most recent version.
            /// </param>
            public static object V1UpdatesByNamespaceByChannelByProductDependenciesPost(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string data, bool? recursive = default(bool?), string key = default(string))
            {
                // This call blocks until the service answers.
                return operations.V1UpdatesByNamespaceByChannelByProductDependenciesPostAsync(namespaceParameter, channel, product, data, recursive, key).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Creates a new dependencies file.
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='recursive'>
            /// Pass true to have this call also return any dependent dependencies files
            /// in the response as nested JSON objects
            /// </param>
            /// <param name='key'>
            /// The key parameter is to allow dependencies to be static, so you can reference the newest
            /// version. If you just use the version number in the path, you'd need to update every
            /// manifest when you increment the available version of a major component. So set the key
            /// to "dependencies" or "master" or "current" or "latest" or whatever would make sense
            /// to reference whenever you want to get the most recent version.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<object> V1UpdatesByNamespaceByChannelByProductDependenciesPostAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string data, bool? recursive = default(bool?), string key = default(string), CancellationToken cancellationToken = default(CancellationToken))
            {
                // data, recursive and key are forwarded unchanged. The response is disposed after
                // Body is read.
                using (var _result = await operations.V1UpdatesByNamespaceByChannelByProductDependenciesPostWithHttpMessagesAsync(namespaceParameter, channel, product, data, recursive, key, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Lists update files for a given namespace/channel/product/component/version
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='updateVersion'>
            /// A version. 'Version' is required, and it should be immutable.
            /// '1' and '0.0.0.0' are both valid inputs, you can have a hundred
            /// releases under each version.
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            public static IList<string> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGet(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, string updateVersion, bool? recursive = default(bool?))
            {
                // When recursive is null, it is passed through as null. The adapter always sends
                // true.
                return operations.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGetAsync(namespaceParameter, channel, product, component, updateVersion, recursive).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Lists update files for a given namespace/channel/product/component/version
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='updateVersion'>
            /// A version. 'Version' is required, and it should be immutable.
            /// '1' and '0.0.0.0' are both valid inputs, you can have a hundred
            /// releases under each version.
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<IList<string>> V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGetAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, string updateVersion, bool? recursive = default(bool?), CancellationToken cancellationToken = default(CancellationToken))
            {
                // The response is disposed once the list has been read.
                using (var _result = await operations.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGetWithHttpMessagesAsync(namespaceParameter, channel, product, component, updateVersion, recursive, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Lists update versions for a given namespace/channel/product/component
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            public static IList<string> V1UpdatesByNamespaceByChannelByProductByComponentGet(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, bool? recursive = default(bool?))
            {
                // This is a blocking wrapper around the async overload.
                return operations.V1UpdatesByNamespaceByChannelByProductByComponentGetAsync(namespaceParameter, channel, product, component, recursive).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Lists update versions for a given namespace/channel/product/component
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='component'>
            /// Some products have multiple components which need to be updated.
            /// A component name would be 'ActuatorFrame' or 'Web-Application' or
            /// 'Stand-Alone' or whatever; if you don't have a component for your
            /// update packages, just call it `Package` and don't worry about it.
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<IList<string>> V1UpdatesByNamespaceByChannelByProductByComponentGetAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, string component, bool? recursive = default(bool?), CancellationToken cancellationToken = default(CancellationToken))
            {
                // The response is disposed once the list has been read.
                using (var _result = await operations.V1UpdatesByNamespaceByChannelByProductByComponentGetWithHttpMessagesAsync(namespaceParameter, channel, product, component, recursive, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Lists update components for a given namespace/channel/product
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            public static IList<string> V1UpdatesByNamespaceByChannelByProductGet(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, bool? recursive = default(bool?))
            {
                // This is a blocking wrapper around the async overload.
                return operations.V1UpdatesByNamespaceByChannelByProductGetAsync(namespaceParameter, channel, product, recursive).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Lists update components for a given namespace/channel/product
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='channel'>
            /// the channel name. Usually "stable", although you can set this value
            /// to "alpha", "dev", or whatever makes sense for your application.
            /// </param>
            /// <param name='product'>
            /// The name of your product. Universal-Driver-Platform, as in the sample,
            /// or Vroom or whatever your product is called.
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<IList<string>> V1UpdatesByNamespaceByChannelByProductGetAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, string product, bool? recursive = default(bool?), CancellationToken cancellationToken = default(CancellationToken))
            {
                // The response is disposed once the list has been read.
                using (var _result = await operations.V1UpdatesByNamespaceByChannelByProductGetWithHttpMessagesAsync(namespaceParameter, channel, product, recursive, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Lists update channels for a given namespace/channel
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            public static IList<string> V1UpdatesByNamespaceByChannelGet(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, bool? recursive = default(bool?))
            {
                // This call blocks. recursive is passed on even though it is not described above.
                return operations.V1UpdatesByNamespaceByChannelGetAsync(namespaceParameter, channel, recursive).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Lists update channels for a given namespace/channel
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<IList<string>> V1UpdatesByNamespaceByChannelGetAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, string channel, bool? recursive = default(bool?), CancellationToken cancellationToken = default(CancellationToken))
            {
                // The response is disposed once the list has been read.
                using (var _result = await operations.V1UpdatesByNamespaceByChannelGetWithHttpMessagesAsync(namespaceParameter, channel, recursive, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }

            /// <summary>
            /// Lists channels for a given namespace
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            public static IList<string> V1UpdatesByNamespaceGet(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, bool? recursive = default(bool?))
            {
                // This is a blocking wrapper around the async overload.
                return operations.V1UpdatesByNamespaceGetAsync(namespaceParameter, recursive).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Lists channels for a given namespace
            /// </summary>
            /// <param name='operations'>
            /// The operations group for this extension method.
            /// </param>
            /// <param name='namespaceParameter'>
            /// The file namespace. A file namespace should be unique to your
            /// organization/component and keep another organization or component
            /// renegade files from accidentally using your namespace. Should start
            /// with the company name, then add the component name, like so:
            ///
            /// Jalrotra.Universal-Driver-Platform-Shell
            /// </param>
            /// <param name='recursive'>
            /// If true, returns all results in subscopes.
            /// </param>
            /// <param name='cancellationToken'>
            /// The cancellation token.
            /// </param>
            public static async Task<IList<string>> V1UpdatesByNamespaceGetAsync(this IJalrotraControlsUpdateServiceV1 operations, string namespaceParameter, bool? recursive = default(bool?), CancellationToken cancellationToken = default(CancellationToken))
            {
                // The response is disposed once the list has been read.
                using (var _result = await operations.V1UpdatesByNamespaceGetWithHttpMessagesAsync(namespaceParameter, recursive, null, cancellationToken).ConfigureAwait(false))
                {
                    return _result.Body;
                }
            }
    }
}

namespace ZalviRen.UpdateService.Reference.Repositories
{
        using Microsoft.Rest;
        using Newtonsoft.Json.Linq;
        using System;
        using System.Collections.Generic;
        using System.IO;
        using System.Linq;
        using System.Net.Http;
        using System.Threading;
        using System.Threading.Tasks;
        using UpdateService.SharedModels;

        /// <summary>
        /// UpdateStorageAdapter base implementation, inherited from IDisposable
        /// </summary>
        public abstract class UpdateStorageAdapter : IUpdateStorageAdapter, IDisposable
        {
            /// <summary>
            /// A future implementation might be to load the list of repository services active,
            /// and perform all GET() operations synchronously. In that scenario this property will be
            /// used to allow querying repository health/capacity.
            /// </summary>
            public abstract bool IsAvailable { get; }


            /// <summary>
            /// Get a list of all updates in a repository asynchronously
            /// </summary>
            /// <remarks>
            /// The FullDescription uniquely identifies a complete update; a subset of components
            /// in a description is not valid. For example, Jalrotra.Example-Product/Version 1.0.0.0
            /// would not be recognized as valid, because there is no Channel or Component.
            /// </remarks>
            /// <param name="cancellationToken"></param>
            public abstract Task<List<UpdateItem>> GetAllUpdatesAsync(CancellationToken cancellationToken = default(CancellationToken));


            /// <summary>
            /// Get details for updates in a repository asynchronously
            /// </summary>
            /// <remarks>
            /// if searchKey is an empty UpdateItem (every property is null/empty), returns GetAllUpdates()
            /// if searchKey is a scoped UpdateItem (Namespace either is empty, or equals the item's namespace)
            ///    then returns items scoped to the namespace.
            /// if searchKey has a channel and the namespace doesn't match, nothing is returned
            ///    Channel is only valid inside a namespace scope
            /// if searchKey has a product and channel does not match, nothing is returned
            ///    Product is only valid inside a channel scope
            /// if searchKey has a component and product does not match, nothing is returned
            ///    component is only valid inside a product scope
            /// if searchKey has a version and component does not match, nothing is returned
            ///    version is nly sane inside a component scope *and*
            /// if searchKey has a file, the results will only match a single update file.
            ///    File is only valid when scoped to a version.
            /// </remarks>
            /// <param name="searchKey">an update item with only the fields populated that are relevant</param>
            /// <param name="cancellationToken"></param>
            public abstract Task<List<UpdateItem>> GetUpdateListAsync(string @namespace, string channel, string product = null, string component = null, string version = null, CancellationToken cancellationToken = default(CancellationToken));

            public async Task<List<UpdateItem>> GetUpdateListAsync(UpdateItem searchKey, CancellationToken cancellationToken = default(CancellationToken))
            {
                // searchKey must not be null. Only its scope fields are forwarded, and its File
                // value is ignored. The rules for empty fields follow the abstract overload.
                return await GetUpdateListAsync(searchKey.Namespace, searchKey.Channel, searchKey.Product, searchKey.Component, searchKey.Version, cancellationToken).ConfigureAwait(false);
            }

            /// <summary>
            /// Get a Dependencies instance describing an update file
            /// </summary>
            /// <remarks>
            /// This is just the dependencies file for a given update item. Useful for performing
            /// introspection on a HERMES repository. Necessary before installing an update.
            /// </remarks>
            /// <param name="item">Update item to get dependencies for</param>
            /// <param name="cancellationToken"></param>
            public abstract Task<Dependencies> GetUpdateDependenciesAsync(UpdateItem item, CancellationToken cancellationToken = default(CancellationToken));

            /// <summary>
            /// Gets an update package
            /// </summary>
            /// <param name="namespace">Scoping property for namespace.</param>
            /// <param name="channel">Scoping property for channel.</param>
            /// <param name="cancellationToken"></param>
            public abstract Task<UpdatePackage> GetUpdatePackage(string @namespace, string channel, CancellationToken cancellationToken = default(CancellationToken));

            /// <summary>
            /// Get an update file as a stream
            /// </summary>
            /// <remarks>
            /// This will get you the file from the repository as a stream.
            /// </remarks>
            /// <param name="namespace">Scoping property for namespace.</param>
            /// <param name="channel">Scoping property for channel.</param>
            /// <param name="product">Scoping property for product.</param>
            /// <param name="component">Scoping property for component.</param>
            /// <param name="version">Scoping property for version.</param>
            /// <param name="filename">Scoping property for file.</param>
            /// <param name="cancellationToken"></param>
            public abstract Task<Stream> GetFileAsync(string @namespace, string channel, string product, string component, string version, string filename, CancellationToken cancellationToken = default(CancellationToken));

            /// <summary>
            /// Convenience helper. Unlike the API, it
            /// takes an UpdateItem as an argument so you don't have to parse it first yourself.
            /// </summary>
            /// <param name="itemPath">Scoping parameters for the item location in a repository</param>
            /// <param name="cancellationToken"></param>
            public async Task<Stream> GetFileAsync(UpdateItem itemPath, CancellationToken cancellationToken = default(CancellationToken))
            {
                // itemPath must not be null. Its File value is passed on as the file name.
                return await GetFileAsync(itemPath.Namespace, itemPath.Channel, itemPath.Product, itemPath.Component, itemPath.Version, itemPath.File, cancellationToken).ConfigureAwait(false);
            }

            /// <summary>
            /// Not supported in HERMES repositories.
            /// </summary>
            /// <param name="namespace">Scoping property for namespace.</param>
            /// <param name="channel">Scoping property for channel.</param>
            /// <param name="product">Scoping property for product.</param>
            /// <param name="component">Scoping property for component.</param>
            /// <param name="version">Scoping property for version.</param>
            /// <param name="filename">Scoping property for file.</param>
            /// <param name="stream">Data stream.</param>
            public abstract Task AddAsync(string @namespace, string channel, string product, string component, string version, string filename, Stream stream);

            /// <summary>
            /// Not supported in HERMES repositories.
            /// </summary>
            /// <param name="updatePackage">Add an update package</param>
            public abstract Task AddAsync(UpdatePackage updatePackage);

            /// <summary>
            /// Not supported in HERMES repositories.
            /// </summary>
            public abstract Task ClearAsync();

            #region Base
            /// <summary>
            /// Has the adapter been disposed?
            /// </summary>
            protected bool IsDisposed { get { return _disposed; } }

            /// <summary>
            /// Base implementation of dispose: dispose repository adapter.
            /// </summary>
            public void Dispose()
            {
                // This guard makes repeated Dispose calls do nothing. The flag is set only after
                // OnDispose returns, so if OnDispose throws, the adapter still counts as not
                // disposed and a later Dispose runs OnDispose again.
                if (_disposed) { return; }
                OnDispose(true);
                // SuppressFinalize tells the runtime not to run a finalizer for this instance once
                // managed disposal has happened.
                GC.SuppressFinalize(this);
                _disposed = true;
            }

            /// <summary>
            /// Re-usable dispose implementation
            /// </summary>
            protected virtual void OnDispose(bool disposing) { }

            /// <summary>
            /// This is written only by Dispose and read through IsDisposed.
            /// </summary>
            private bool _disposed;

            #endregion
        }

    /// <summary>
    /// Connects to Jalrotra Controls HERMES (Verson 1) repositories using .NET
    /// </summary>
    public class HermesV1StorageAdapter : UpdateStorageAdapter
    {
            private const string DefaultUpdateServiceUrl = "https://update-service.example/";
            private JalrotraControlsUpdateServiceV1 _updateServiceClient;
            private bool _hermesIsAvailable;

            public HermesV1StorageAdapter(string updateServiceUrl = null)
        {
                // A null or empty URL falls back to the default service URL. The Uri constructor
                // throws if the string is not a valid absolute URI, so a bad URL fails at
                // construction time.
                if (string.IsNullOrEmpty(updateServiceUrl)) { updateServiceUrl = DefaultUpdateServiceUrl; }
                _updateServiceClient = new JalrotraControlsUpdateServiceV1(new Uri(updateServiceUrl));
                // The adapter starts as available. It is set to false only in the
                // HttpOperationException handlers below, and nothing shown ever sets it back to
                // true.
                _hermesIsAvailable = true;
        }


            /// <summary>
            /// This reflects the outcome of the last list or dependencies call that failed over
            /// HTTP. It is not a live probe of the service.
            /// </summary>
            public override bool IsAvailable => _hermesIsAvailable;


            public override async Task<List<UpdateItem>> GetAllUpdatesAsync(CancellationToken cancellationToken = default(CancellationToken))
            {
                try
                {
                    // The null argument means no custom headers are sent. Every path is parsed
                    // with ParseUpdateFromString. Unlike LatestDistinctProduct, a parse failure
                    // here is not skipped, and because it is not an HttpOperationException it
                    // leaves IsAvailable unchanged.
                    return (await _updateServiceClient.V1UpdatesGetWithHttpMessagesAsync(null, cancellationToken).ConfigureAwait(false)).Body.Select(UpdateItem.ParseUpdateFromString).ToList();
                }
                catch (HttpOperationException ex)
                {
                    // The adapter is marked unavailable before the original exception is wrapped.
                    // The original is kept as the inner exception, so the HTTP status and body can
                    // still be reached.
                    _hermesIsAvailable = false;
                    throw new UpdateFileException("Unable to retrieve update list.", ex);
                }
            }

            public override async Task<List<UpdateItem>> GetUpdateListAsync(string @namespace, string channel, string product = null, string component = null, string version = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                // Empty strings are rejected the same way as null for namespace and channel,
                // before any request is made.
                if (String.IsNullOrEmpty(@namespace) || String.IsNullOrEmpty(channel))
                    throw new ArgumentException("Namespace and Channel are required");
                try
                {
                    HttpOperationResponse<IList<string>> response;
                    // The deepest scope is chosen by the first empty argument, and any later
                    // arguments are then ignored. For example, product null with version "1" lists
                    // the whole channel.
                    if (string.IsNullOrEmpty(product))
                    {
                        // recursive is true at every level, so results include all subscopes below
                        // the given one. The null argument means no custom headers.
                        response = await _updateServiceClient.V1UpdatesByNamespaceByChannelGetWithHttpMessagesAsync(@namespace, channel, true, null, cancellationToken).ConfigureAwait(false);
                    }
                    else if (string.IsNullOrEmpty(component))
                    {
                        response = await _updateServiceClient.V1UpdatesByNamespaceByChannelByProductGetWithHttpMessagesAsync(@namespace, channel, product, true, null, cancellationToken).ConfigureAwait(false);
                    }
                    else if (string.IsNullOrEmpty(version))
                    {
                        response = await _updateServiceClient.V1UpdatesByNamespaceByChannelByProductByComponentGetWithHttpMessagesAsync(@namespace, channel, product, component, true, null, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        response =  await _updateServiceClient.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionGetWithHttpMessagesAsync(@namespace, channel, product, component, version, true, null, cancellationToken).ConfigureAwait(false);
                    }
                    // Each returned path becomes an UpdateItem. A parse failure propagates and
                    // does not change IsAvailable.
                    return response.Body.Select(UpdateItem.ParseUpdateFromString).ToList();
                }
                catch (HttpOperationException ex)
                {
                    // The handling matches GetAllUpdatesAsync: the adapter is marked unavailable,
                    // then the error is wrapped with the original kept inside.
                    _hermesIsAvailable = false;
                    throw new UpdateFileException("Unable to retrieve update list.", ex);
                }
            }

            public override async Task<Dependencies> GetUpdateDependenciesAsync(UpdateItem item, CancellationToken cancellationToken = default(CancellationToken))
            {
                // The message string is passed as the parameter name of the ArgumentNullException.
                if (item == null) { throw new ArgumentNullException("Item is required"); }

                // Only namespace, channel and product are sent. Any component, version or file set
                // on the item does not narrow the request, although the item itself is passed on
                // to Dependencies.
                if (!item.ContainsScope(UpdateScope.Product))
                {
                    throw new ArgumentException("Item must be scoped at least to product");
                }

                try
                {
                    // recursive true asks the service to nest dependent dependencies files as JSON
                    // objects inside the response.
                    var response = await _updateServiceClient.V1UpdatesByNamespaceByChannelByProductDependenciesGetWithHttpMessagesAsync(item.Namespace, item.Channel, item.Product, true, null, cancellationToken).ConfigureAwait(false);
                    // If the body is not a JSON object, the cast throws InvalidCastException. That
                    // is not an HttpOperationException, so it escapes the handler and IsAvailable
                    // stays unchanged.
                    return new Dependencies((JObject)response.Body, item);
                }
                catch (HttpOperationException ex)
                {
                    // Only HTTP failures mark the adapter unavailable.
                    _hermesIsAvailable = false;
                    throw new UpdateFileException("Unable to retrieve dependencies list.", ex);
                }

            }

            public override async Task<UpdatePackage> GetUpdatePackage(string @namespace, string channel, CancellationToken cancellationToken = default(CancellationToken))
            {
                // This request is made outside any try block, so an HTTP failure here propagates
                // unwrapped and leaves IsAvailable unchanged.
                var response = await _updateServiceClient.V1UpdatesGetWithHttpMessagesAsync(null, cancellationToken).ConfigureAwait(false);
                var stream = new MemoryStream();
                // The raw response content is copied into memory. The whole payload is buffered
                // before UpdatePackage sees it.
                await response.Response.Content.CopyToAsync(stream).ConfigureAwait(false);
                // The stream is rewound to the start, with 0 meaning SeekOrigin.Begin. Without
                // this, UpdatePackage would begin reading at the end of the copied data.
                stream.Seek(0,0);
                return new UpdatePackage(stream);
            }

            public override async Task<Stream> GetFileAsync(string @namespace, string channel, string product, string component, string version, string filename, CancellationToken cancellationToken = default(CancellationToken))
            {
                // Every scope part is required and is checked in this order: namespace, product,
                // channel, component, version, filename. The first one that fails decides the
                // message.
                if (string.IsNullOrEmpty(@namespace))
                    throw new ArgumentException("Namespace cannot be null or empty");
                if (string.IsNullOrEmpty(product))
                    throw new ArgumentException("Product cannot be null or empty");
                if (string.IsNullOrEmpty(channel))
                    throw new ArgumentException("Channel cannot be null or empty");
                if (string.IsNullOrEmpty(component))
                    throw new ArgumentException("Component cannot be null or empty");
                if (string.IsNullOrEmpty(version))
                    throw new ArgumentException("Version cannot be null or empty");
                if (string.IsNullOrEmpty(filename))
                    throw new ArgumentException("fileName cannot be null or empty");
                // The whole file is held in memory. The returned stream belongs to the caller.
                var returnStream = new MemoryStream();

                // A missing file or any other HTTP failure propagates here without being wrapped
                // and without changing IsAvailable. The service answers a missing file with a 400.
                await (await _updateServiceClient.V1UpdatesByNamespaceByChannelByProductByComponentByUpdateVersionByUpdateFileGetWithHttpMessagesAsync(@namespace, channel, product, component, version, filename, null, cancellationToken))
                    .Response.Content.CopyToAsync(returnStream);

                // The stream is rewound so the caller reads from the first byte.
                returnStream.Seek(0,0);
                return returnStream;
            }

            public override Task AddAsync(string @namespace, string channel, string product, string component, string version, string filename, Stream stream)
            {
                 // The repository is read-only. The method throws synchronously instead of
                 // returning a faulted task, so callers see the exception at the call itself.
                 throw new NotSupportedException("Add is not supported by this repository.");
            }

            public override Task AddAsync(UpdatePackage updatePackage)
            {
                // This throws synchronously, in the same way as the other AddAsync overload.
                throw new NotSupportedException("Add is not supported by this repository.");
            }

            public override Task ClearAsync()
            {
                // Clearing is refused in the same synchronous way.
                throw new NotSupportedException("Clear is not supported by this repository.");
            }

            public List<UpdateItem> LatestDistinctProduct(IList<string> updatePaths, string channel)
            {
                var itemList = new List<UpdateItem>();

                // Paths that fail to parse with UpdateFileException are dropped without notice, so
                // the result can have fewer groups than there are input paths. Any other exception
                // from parsing propagates to the caller. A null updatePaths throws as soon as the
                // loop starts.
                foreach (var updatePath in updatePaths)
                {
                    try
                    {
                        var item = UpdateItem.ParseUpdateFromString(updatePath);
                        itemList.Add(item);
                    }
                    catch (UpdateFileException){}

                }
                // This overload hands the parsed items to the UpdateItem overload, so both
                // overloads apply the same channel rules.
                return LatestDistinctProduct(itemList, channel);
            }


            public List<UpdateItem> LatestDistinctProduct(IList<UpdateItem> updateItems, string channel)
            {
                // The channel must not be null, because ToLowerInvariant is called on it and would
                // throw a NullReferenceException. It is lowered because ItemHasChannelOrDefault
                // uses ordinal ==. For example, "Stable" becomes "stable" and then matches
                // DEFAULT_CHANNEL. Item channels are not lowered, so an item whose channel is
                // "Alpha" never matches a request for "alpha".
                channel = channel.ToLowerInvariant();
                var returnList = new List<UpdateItem>();
                // Split is called without a channel, so each group holds items from every channel.
                // The result has one entry per group, in dictionary enumeration order. An empty
                // input gives an empty list.
                foreach (var itemList in Split(updateItems).Values)
                {
                    // Each group comes from Split and holds at least one item.
                    var latest = FindLatest(itemList, channel);
                    returnList.Add(latest);
                }
                return returnList;
            }


            /// <summary>
            /// Find the latest update item, based on a list of update items.
            /// </summary>
            /// <param name="updateItems">A list of update items</param>
            /// <param name="channel">The preferred channel for output</param>
            /// <returns>The latest update item</returns>
            private UpdateItem FindLatest(List<UpdateItem> updateItems, string channel)
            {
                // The starting pick is the first item whose channel is "stable" or the requested
                // channel, in list order. FirstOrDefault gives null when no item in the group is
                // on either channel, and that null is then passed to IsNewerThan.
                var recommendation = updateItems.FirstOrDefault(item => ItemHasChannelOrDefault(item, channel));

                // Every item in the group is compared, whatever its channel, so an item on another
                // channel replaces the pick whenever IsNewerThan reports it as newer. The channel
                // only decides where the search starts.
                foreach (UpdateItem item in updateItems)
                {
                    // A strict "newer" test keeps the earlier item when two are equal, so list
                    // order breaks ties.
                    if (item.IsNewerThan(recommendation)) { recommendation = item; }
                }

                return recommendation;
            }

            private bool ItemHasChannelOrDefault(UpdateItem updateItem, string channel)
            {
                // The comparison is ordinal and case-sensitive. An item matches if it is on
                // "stable" or on the given channel, so "stable" is always acceptable whatever
                // channel is preferred.
                if (updateItem.Channel == DEFAULT_CHANNEL || updateItem.Channel == channel) { return true; }
                return false;
            }

            /// <summary>
            /// Split a list of update items by product.
            /// </summary>
            /// <param name="updateItems">List of update items</param>
            /// <param name="channel">Name of the channel we want, assumes all other args are the same</param>
            /// <returns>a dictionary containing sublists of update items</returns>
            private Dictionary<string,List<UpdateItem>> Split(IList<UpdateItem> updateItems, string channel = null)
            {
                // The key is built by GetCoreKey. Groups are created when their first item is
                // seen, and items keep their input order within a group.
                var returnLookup = new Dictionary<string, List<UpdateItem>>();

                var mySubset = updateItems;

                // The channel filter applies only when a channel is given. LatestDistinctProduct
                // calls Split without one, so there it has no effect.
                if (!string.IsNullOrEmpty(channel))
                {
                    mySubset = updateItems.Where(item => ItemHasChannelOrDefault(item, channel)).ToList();
                }

                foreach (var updateItem in mySubset)
                {
                    var subKey = GetCoreKey(updateItem);
                    List<UpdateItem> subList;
                    // TryGetValue followed by Add looks the key up once per item and creates each
                    // sublist only on first sight.
                    if (!returnLookup.TryGetValue(subKey, out subList))
                    {
                        subList = new List<UpdateItem>();
                        returnLookup.Add(subKey, subList);
                    }
                    subList.Add(updateItem);
                }
                return returnLookup;
            }

            /// <summary>
            /// Builds the grouping key of an update item from its namespace, product and component.
            /// </summary>
            /// <param name="updateItem"> a valid update item</param>
            private string GetCoreKey(UpdateItem updateItem)
            {
                // Channel, version and file are left out of the key, so every version on every
                // channel of one namespace/product/component falls into a single group. The parts
                // are joined with no separator. For example, Namespace "Jalrotra.X", Product "P"
                // and Component "Package" give the key "Jalrotra.XPPackage".
                return updateItem.Namespace + updateItem.Product + updateItem.Component;
            }

            /// <summary>
            /// Disposes the update service client.
            /// </summary>
            /// <param name="disposing"></param>
            protected override void OnDispose(bool disposing)
            {
                // This runs at most once, because the base Dispose guards repeated calls. The null
                // check covers a client that was never created.
                if (_updateServiceClient != null) { _updateServiceClient.Dispose(); }
                // Calling the base keeps any later base cleanup in the chain.
                base.OnDispose(disposing);
            }

            /// <summary>
            /// This must stay lowercase, because requested channels are lowered before they are
            /// compared with it.
            /// </summary>
            private const string DEFAULT_CHANNEL = "stable";
    }
}
