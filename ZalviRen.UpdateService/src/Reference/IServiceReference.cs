using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZalviRen.UpdateService.SharedModels;

namespace ZalviRen.UpdateService.Reference {
    /// <summary>
    /// Client-side contract for listing and downloading updates from the service.
    /// </summary>
    public interface IServiceReference {
        /// <summary>
        /// Gets a single updates at the provided path. Channels must be included in namespace.
        /// </summary>
        /// <param name="namespace">Namespace to include. Required.</param>
        /// <param name="channel">Channel to include. Optional.</param>
        /// <param name="product">Product to include. Optional.</param>
        /// <param name="component">Component to include. Optional.</param>
        /// <param name="version">Version to include, if this is a specific version. Optional.</param>
        Task<List<UpdateItem>> GetUpdateListAsync(string @namespace, string channel, string product = null,
            string component = null, string version = null);

        /// <summary>
        /// Gets a single updates at the provided path. Channels must be included in namespace.
        /// </summary>
        Task<List<UpdateItem>> GetUpdateListAsync(UpdateItem itemToSearch);

        /// <summary>
        /// Returns every update item the service knows of, with no path filter.
        /// </summary>
        Task<List<UpdateItem>> GetAllUpdatesAsnc();

        /// <summary>
        /// Gets a single updates at the provided path. Channels must be included in namespace.
        /// </summary>
        /// <param name="namespace">Namespace to include. Required.</param>
        /// <param name="channel">Channel to include. Optional.</param>
        /// <param name="product">Product to include. Optional.</param>
        /// <param name="component">Component to include. Optional.</param>
        /// <param name="version">Version to include, if this is a specific version. Optional.</param>
        /// <param name="fileName">File to include. Optional.</param>
        Task<Stream> GetUpdateFileAsync(string @namespace, string channel, string product, string component, string version, string fileName);

        /// <summary>
        /// Gets a single updates at the provided path. Channels must be included in namespace.
        /// </summary>
        Task<Stream> GetUpdateFileAsync(UpdateItem updateItemPath);
    }
}
