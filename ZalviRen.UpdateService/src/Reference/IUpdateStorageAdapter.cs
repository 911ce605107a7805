using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.UpdateService.SharedModels;

namespace ZalviRen.UpdateService.Reference {
    /// <summary>
    /// An adapter used to get updates
    /// </summary>
    public interface IUpdateStorageAdapter : IDisposable {
        /// <summary>
        /// Checks if the storage device is available
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Gets a list of all updates avaialble
        /// </summary>
        Task<List<UpdateItem>> GetAllUpdatesAsync(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Gets all updates on the update path unless otherwise specified
        /// </summary>
        Task<List<UpdateItem>> GetUpdateListAsync(string @namespace, string channel,
            string product = null, string component = null, string version = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Gets all updates on the update item path unless otherwise specified
        /// </summary>
        Task<List<UpdateItem>> GetUpdateListAsync(UpdateItem searchKey, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Reads the dependency manifest for the item; callers should check SupportedVersion before
        /// parsing.
        /// </summary>
        Task<Dependencies> GetUpdateDependenciesAsync(UpdateItem item, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns a zipped package for a namespace and channel, which the caller must dispose.
        /// </summary>
        Task<UpdatePackage> GetUpdatePackage(string @namespace, string channel, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Gets a global stream for the update item, or throws <see cref="FileNotFoundException"/> if not found.
        /// </summary>
        Task<Stream> GetFileAsync(string @namespace, string channel,
            string product, string component, string version, string filename, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Gets a global stream for the update item, or throws <see cref="FileNotFoundException"/> if not found.
        /// </summary>
        Task<Stream> GetFileAsync(UpdateItem itemPath, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Adds a file with the specified contents to the update storage. Directories are created as necessary
        /// </summary>
        Task AddAsync(string @namespace, string channel, string product, string component, string version, string filename,
            Stream stream);

        /// <summary>
        /// Integrates all files from an entire update package into the update storage.
        /// </summary>
        Task AddAsync(UpdatePackage updatePackage);

        /// <summary>
        /// Clears all update files from this adapter
        /// </summary>
        Task ClearAsync();
    }

}
