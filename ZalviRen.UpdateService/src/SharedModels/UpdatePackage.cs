/*
 * Wraps a zip archive of update files, opened from a stream or passed in, and disposes it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ZalviRen.UpdateService.SharedModels {
    /// <summary>
    /// Represents a set of update files, with a defined folder structure
    /// </summary>
    public class UpdatePackage : IDisposable {
        private ZipArchive _archive;

        public UpdatePackage(Stream stream) {
            // The archive opens the stream read-only and disposes it along with itself.
            _archive = new ZipArchive(stream);
        }

        public UpdatePackage(ZipArchive zipArchive) {
            _archive = zipArchive;
        }

        public ZipArchive Archive {
            get { return _archive; }
        }

        public void Dispose() {
            if (_archive != null) {
                _archive.Dispose();
                // Nulling the field makes repeated Dispose calls harmless and leaves Archive
                // returning null.
                _archive = null;
            }
        }
    }
}
