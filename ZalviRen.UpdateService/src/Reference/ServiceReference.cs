using ZalviRen.UpdateService.Reference.Repositories;
using ZalviRen.UpdateService.SharedModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.UpdateService.Reference
{
    /// <summary>
    /// Fetches update data from the update service, optionally falling back to a local repository.
    /// </summary>
    public class ServiceReference: IServiceReference, IDisposable
    {
        //  Runtime fields
        readonly IUpdateStorageAdapter _offlineStorage;
        readonly IUpdateStorageAdapter _onlineStorage;
        bool _isDisposed = false;
        ServicePriorityMode _serviceAccessMode;

        //  Helpers
        IUpdateStorageAdapter PreferredStorage
        {
            get
            {
                switch (_serviceAccessMode)
                {
                    // Set by the single-argument constructor; in this mode the offline repository
                    // is never consulted.
                    case ServicePriorityMode.OnlineOnly:
                        return _onlineStorage;
                    case ServicePriorityMode.OfflineOnly:
                        return _offlineStorage;
                    // An unrecognized mode is treated the same as Prioritized.
                    default:
                    case ServicePriorityMode.Prioritized:
                        // Online storage is chosen whenever it reports itself available; the
                        // offline repository is used only when it does not.
                        if (_onlineStorage.IsAvailable)
                            return _onlineStorage;
                        return _offlineStorage;
                }
            }
        }

        #region Construction

        /// <summary>
        /// Initializes the link with the update service. 
        /// </summary>
        /// <param name="updateServiceUrl">Address of the running web update service</param>
        public ServiceReference(string updateServiceUrl = null)
        {
            // Always created, so the online storage is never null; the URL may be null and is
            // passed through unchanged.
            _onlineStorage = new HermesV1StorageAdapter(updateServiceUrl);
            _serviceAccessMode = ServicePriorityMode.OnlineOnly;
        }
        
        /// <summary>
        /// Initializes the link with the update service, with the optional local repository.
        /// If the repository is provided, it establishes a priority relationship between local and service repository, and 
        /// gives the priority to the online repository in case of conflict.
        /// </summary>
        /// <param name="offlineRepo">Local update repository to check for updates when online access (via web service) is not available</param>
        /// <param name="updateServiceUrl">Address of the running web update service</param>
        public ServiceReference(IUpdateStorageAdapter offlineRepo, string updateServiceUrl = null)
            :this(updateServiceUrl)
        {
            // Replaces the mode set by the chained constructor, which runs first. If offlineRepo
            // is null, Prioritized mode returns null whenever the service is unavailable.
            _offlineStorage = offlineRepo;
            _serviceAccessMode = ServicePriorityMode.Prioritized;
        }

        #endregion

        #region Supported operations

        public async Task<UpdateItem> GetLatestVersionWithDependencies(string @namespace, string channel, string product, string component, string version)
        {
            if(_isDisposed)
                throw new ObjectDisposedException("This ServiceReference has been disposed.");

            // Both the list and the dependencies go through PreferredStorage separately, so in
            // Prioritized mode a change in online availability between the two calls can read them
            // from different repositories.
            var versionList = await GetUpdateListAsync(@namespace, channel, product, component);
            var itemToSearch = new UpdateItem(@namespace, channel, product, component, version, null);
            var d = await PreferredStorage.GetUpdateDependenciesAsync(itemToSearch);

            // Only dependency data that is in a supported format and has no cross dependency is
            // resolved; anything else throws instead of returning null.
            if (!d.SupportedVersion || d.HasCrossDependency)
                    throw new NotSupportedException("Dependencies in format that cannot be parsed.");                

            var compatibleUpdate = d.ParseDependencies(itemToSearch);

            if(compatibleUpdate == null)
                return null;

            // Returns null when the version the dependencies resolve to is not in the list for
            // this component, even though a compatible version was computed.
            var latestUpdate = versionList.Find(i => i.Version == compatibleUpdate);

            if(latestUpdate == null)
                return null;

            return latestUpdate;
        }

        /// <summary>
        /// Returns the list of the updates that match the given search parameters.
        /// </summary>
        /// <param name="namespace">Product that to match against in search.</param>
        /// <param name="channel">Channel that to match against in search.</param>
        /// <param name="product">Product that to match against in search (can be partial match); undefined if null.</param>
        /// <param name="component">Component that to match against in search. Default = null.</param>
        /// <param name="version">Version value to match against in search. Default = null</param>
        /// <returns>List of matching updates or empty list if no updates match the criteria.</returns>
        public async Task<List<UpdateItem>> GetUpdateListAsync(string @namespace, string channel, string product = null, string component = null, string version = null)
        {
            // Every public operation checks disposal first, because the repositories may already
            // be disposed.
            if (_isDisposed)
                throw new ObjectDisposedException("This ServiceReference has been disposed.");

            return await PreferredStorage.GetUpdateListAsync(@namespace, channel, product, component, version);
        }

        /// <summary>
        /// Passes the item's Version as a search filter, so a null Version matches any version.
        /// </summary>
        public async Task<List<UpdateItem>> GetUpdateListAsync(UpdateItem itemToSearch)
        {
            return await GetUpdateListAsync(itemToSearch.Namespace, itemToSearch.Channel, itemToSearch.Product, itemToSearch.Component, itemToSearch.Version);
        }

        /// <summary>
        /// Returns the list of all updates at the remote repository. 
        /// </summary>
        /// <returns>List of available updates.</returns>
        public async Task<List<UpdateItem>> GetAllUpdatesAsnc()
        {
            if (_isDisposed)
                throw new ObjectDisposedException("This ServiceReference has been disposed.");

            return await PreferredStorage.GetAllUpdatesAsync();
        }

        /// <summary>
        /// Returns stream to the remote file that target the given search parameters.
        /// </summary>
        /// <param name="namespace">Product that the update package targets in search.</param>
        /// <param name="channel">Channel that the update package targets in search.</param>
        /// <param name="product">Product that to match against in search.</param>
        /// <param name="component">Component that to match against in search.</param>
        /// <param name="version">Version value to match against in search.</param>
        /// <param name="fileName">Name of the file to look for. This may be partial (e.g. 'readme') or complete filename (e.g. 'readme.txt')</param>
        public async Task<Stream> GetUpdateFileAsync(string @namespace, string channel, string product, string component, string version, string fileName)
        {
            if (_isDisposed)
                throw new ObjectDisposedException("This ServiceReference has been disposed.");

            return await PreferredStorage.GetFileAsync(@namespace, channel, product, component, version, fileName);
        }

        /// <summary>
        /// Convenience method to find the update file to download.
        /// </summary>
        /// <param name="updateItemPath">Path to the update which file to search for; note that the UpdateItem.File must be populated.</param>
        /// <returns>Stream pointing to the file if it exists; null otherwise.</returns>
        public async Task<Stream> GetUpdateFileAsync(UpdateItem updateItemPath)
        {
            // If File is null, no file name is passed on, so the update's File must be set
            // beforehand.
            return await GetUpdateFileAsync(updateItemPath.Namespace, updateItemPath.Channel, updateItemPath.Product, updateItemPath.Component, updateItemPath.Version, updateItemPath.File);
        }

        /// <summary>
        /// Allows caller to retrieve content of all updates of the specified namespace and channel from the service and save it to the local storage, 
        /// in case the application is taken offline. 
        /// 
        /// This is a memory-intensive operation.
        /// </summary>
        public async Task UpdateOfflineStorage(string @namespace, string chanmel, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (_isDisposed)
                throw new ObjectDisposedException("This ServiceReference has been disposed.");

            // Availability is checked once before downloading; the service can still become
            // unreachable during GetUpdatePackage and throw from there.
            if (_onlineStorage.IsAvailable)
            {

                // The package is disposed after it has been written to local storage, so AddAsync
                // must finish reading it before this block exits.
                using (var updatePackage = await _onlineStorage.GetUpdatePackage(@namespace, chanmel, cancellationToken).ConfigureAwait(false))
                {
                    try
                    {
                        // The local repository is cleared before the new package is added, so if
                        // AddAsync fails after the clear, the local copy is left empty rather than
                        // at its previous content.
                        await _offlineStorage.ClearAsync();
                        await _offlineStorage.AddAsync(updatePackage);
                    }
                    catch (NotSupportedException e)
                    {
                        // Only NotSupportedException is rewrapped with context; other failures
                        // from the local repository propagate unchanged.
                        throw new NotSupportedException("Could not update offline repository: offline repository does not support this operation.", e);
                    }
                }
            }
            else
                throw new UpdateFileException("Could not update offline repository: online repository is not available.");
        }

        /// <summary>
        /// Disposes the offline repository passed in by the caller as well, so that instance cannot
        /// be reused after this.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing, so each repository is disposed at most once.
            if(!_isDisposed)
            {
                //  Dispose of repositories
                
                if (_onlineStorage != null)
                    _onlineStorage.Dispose();
                
                // Null when the online-only constructor was used.
                if (_offlineStorage != null)
                    _offlineStorage.Dispose();

                _isDisposed = true;
            }
        }
        #endregion


    }
}
