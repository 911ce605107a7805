/*
 * Keeps a JSON index of firmware files per subdirectory, recording for each file the app version
 * it was saved under and its failed-attempt count, and uses that index to expire stale files.
 * Every disk operation goes through delegates passed to SetupCache, so SetupCache must run first,
 * and LoadCache must run before any method that reads `_cache`, which stays null until then.
 * LoadCache matches the index against the files actually on disk, deletes expired ones and
 * rewrites the index. The other mutating methods change the one in-memory list and call
 * UpdateCache, which writes the whole list into whichever subdirectory the caller names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application.Models
{
    public class FirmwareCache
    {
        /// <summary>
        /// Stored under WrcSubdirectory and tracked in the index like a downloaded firmware file,
        /// so it is expired by the same version and fail-count checks.
        /// </summary>
        private const string _wrcFirmwareDataFileName = "wrcFirmwareData.json";
        public const string WrcSubdirectory = "wrc";

        public const string NLAirSubdirectory = "nlair";
        
        /// <summary>
        /// Name of the index file written inside each subdirectory.
        /// </summary>
        private const string _fileName = "firmware-cache.json";
        /// <summary>
        /// Once an entry's FailCount reaches this value, the next LoadCache expires it, and
        /// IncrementFailCount never raises the count above it.
        /// </summary>
        private const int _maxAttempts = 3;
        private static readonly ILog Log = LogProvider.For<FirmwareCache>();
        private Func<(string subdirectory, string fileName, string contents), bool> _write;
        private Func<(string subdirectory, string fileName), string> _read;
        /// <summary>
        /// Saves file & returns bool indicating success. Receives (subdirectory, fileName, file Data)
        /// </summary>
        private Func<(string subdirectory, string fileName, byte[] fileData), bool> _saveFile;
        /// <summary>
        /// Gets file as a byte array. Receives (subdirectory, fileName)
        /// </summary>
        private Func<(string subdirectory, string fileName), byte[]> _getFile;
        /// <summary>
        /// Attempts to delete the given files. Returns names of the files it deleted. Receives (subdirectory, file names)
        /// </summary>
        private Func<(string subdirectory, List<string> fileNames), List<string>> _deleteFiles;
        /// <summary>
        /// Gets the names of the saved files in the given subdirectory
        /// </summary>
        private Func<string, List<string>> _getSavedFileNames;
        /// <summary>
        /// Entries stamped with a different version are treated as outdated when LoadCache runs.
        /// </summary>
        private string _appVersion;
        private List<FirmwareCacheData> _cache;

        public FirmwareCache(string appVersion)
        {
            _appVersion = appVersion;
        }

        /// <summary>
        /// Only stores the delegates; none is null-checked, and every later operation calls them
        /// directly.
        /// </summary>
        public void SetupCache(Func<(string subdirectory, string fileName, string contents), bool> writeCacheData, Func<(string subdirectory, string fileName), string> readCacheData, Func<(string subdirectory, string fileName, byte[] fileData), bool> saveFile, Func<(string subdirectory, string fileName), byte[]> getFile, Func<(string subdirectory, List<string> fileNames), List<string>> deleteFiles, Func<string, List<string>> getSavedFiles)
        {
            _write = writeCacheData;
            _read = readCacheData;
            _saveFile = saveFile;
            _getFile = getFile;
            _deleteFiles = deleteFiles;
            _getSavedFileNames = getSavedFiles;
        }

        public void LoadCache(string subdirectory)
        {
            // Starting from an empty list means a blank index or one that fails to parse leaves no
            // entries rather than null, because the catch block never reassigns `_cache`.
            _cache = new List<FirmwareCacheData>();
            string contents = _read((subdirectory, _fileName));
            if (!string.IsNullOrWhiteSpace(contents))
            {
                try
                {
                    _cache = JsonConvert.DeserializeObject<List<FirmwareCacheData>>(contents);
                }
                catch (Exception e)
                {
                    AppAnalytics.TrackException(e, "Failed to load firmware cache");
                    Log.Error("Failed to load $firmware-cache.json: " + e.ToString());
                }
            }

            // remove cached files that are missing from the file system
            List<string> actualFileNames = _getSavedFileNames(subdirectory);
            // For example, if the index lists a.bin and b.bin but only a.bin is on disk, the b.bin
            // entry is dropped.
            _cache.RemoveAll(f => !actualFileNames.Contains(f.FileName));

            // delete files and caches for expired firmware
            List<string> expiredFiles = new List<string>();

            foreach (string fileName in actualFileNames)
            {
                // add new file to cache
                FirmwareCacheData cachedFileData = _cache.Find(f => f.FileName == fileName);
                if (cachedFileData == null)
                {
                    // A file on disk with no entry gets a fresh entry with the current version and
                    // zero failures, so it cannot be expired on this pass.
                    Add(fileName);
                }
                else
                {
                    // expire outdated files
                    if (cachedFileData.AppVersion != _appVersion || cachedFileData.FailCount >= _maxAttempts)
                    {
                        expiredFiles.Add(cachedFileData.FileName);
                    }
                }
            }

            // delete expired files
            if (expiredFiles.Count > 0)
            {
                // Only entries whose files were actually deleted are removed from the index below.
                List<string> deletedFiles = _deleteFiles((subdirectory, expiredFiles));

                // remove failed downloads & expired firmware from the cache
                _cache.RemoveAll(f => deletedFiles.Contains(f.FileName));
            }

            // save new files to cache
            UpdateCache(subdirectory);
        }

        /// <summary>
        /// A non-empty list is serialized and written; only if the write succeeds is the entry
        /// refreshed or added and the index persisted under WrcSubdirectory. An empty list deletes
        /// the file only when it is indexed. A null list throws at Count inside the try block and
        /// is logged as a serialization failure.
        /// </summary>
        public void UpdateWrcFirmwareDataFile(List<WrcFirmwareData> firmwareData)
        {
            // The index is looked up once, before the write, and reused in both branches.
            int file = _cache.FindIndex(f => f.FileName == _wrcFirmwareDataFileName);
            bool fileIsInCache = file >= 0;

            try
            {
                if (firmwareData.Count > 0)
                {
                    string fileContents = JsonConvert.SerializeObject(firmwareData, Formatting.Indented);
                    bool success = _write((WrcSubdirectory, _wrcFirmwareDataFileName, fileContents));
                    if (success)
                    {
                        if (fileIsInCache)
                        {
                            _cache[file].FailCount = 0;
                            _cache[file].AppVersion = _appVersion;
                        }
                        else
                        {
                            Log.Info("Write wrcFirmwareData.json to the cache");
                            Add(_wrcFirmwareDataFileName);
                        }

                        UpdateCache(WrcSubdirectory);
                    }
                }
                else if (fileIsInCache)
                {
                    Log.Info("Delete wrcFirmwareData.json and remove from the cache");
                    DeleteFiles(WrcSubdirectory, new List<string> { _wrcFirmwareDataFileName });
                }
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, "Failed to serialize WRC firmware data");
                Log.Error("Failed to serialize WRC firmware data: " + e.ToString());
            }
        }

        /// <summary>
        /// Reads from disk only when the index has an entry. Without one, with blank contents, or
        /// with invalid JSON, the result is an empty list.
        /// </summary>
        public List<WrcFirmwareData> GetWrcFirmwareData()
        {
            List<WrcFirmwareData> allFirmwareData = new List<WrcFirmwareData>();
            int file = _cache.FindIndex(f => f.FileName == _wrcFirmwareDataFileName);
            if (file >= 0)
            {
                string contents = _read((WrcSubdirectory, _wrcFirmwareDataFileName));
                if (!string.IsNullOrWhiteSpace(contents))
                {
                    try
                    {
                        allFirmwareData = JsonConvert.DeserializeObject<List<WrcFirmwareData>>(contents);
                        Log.Info("Retrievd WRC firmware data from the cache.");
                    }
                    catch (Exception e)
                    {
                        AppAnalytics.TrackException(e, "Failed to load WRC firmware data");
                        Log.Error("Failed to load $wrcFirmwareData.json: " + e.ToString());
                    }
                }
            }

            return allFirmwareData;
        }

        /// <summary>
        /// An empty list is written as "[]". Because `contents` keeps "[]" when serialization
        /// throws, a failure still overwrites the index with an empty array. The write's success
        /// flag is ignored.
        /// </summary>
        private void UpdateCache(string subdirectory)
        {
            string contents = "[]";
            try
            {
                if (_cache.Count > 0)
                {
                    contents = JsonConvert.SerializeObject(_cache, Formatting.Indented);
                }
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, "Failed to serialize firmware cache");
                Log.Error("Failed to serialize cache: " + e.ToString());
            }

            _write((subdirectory, _fileName, contents));
        }

        /// <summary>
        /// Performs no duplicate check; each caller searches `_cache` first and calls this only
        /// when no entry exists.
        /// </summary>
        private void Add(string fileName)
        {
            _cache.Add(new FirmwareCacheData
            {
                FileName = fileName,
                FailCount = 0,
                AppVersion = _appVersion
            });
        }

        /// <summary>
        /// The entry is refreshed or created and the index rewritten only after the delegate
        /// reports success. On failure the index is left untouched and false is passed back to the
        /// caller.
        /// </summary>
        public bool SaveFile(string subdirectory, string fileName, byte[] data)
        {
            bool success = _saveFile((subdirectory, fileName, data));

            if (success)
            {
                int fileIndex = _cache.FindIndex(f => f.FileName == fileName);
                if (fileIndex != -1)
                {
                    _cache[fileIndex].FailCount = 0;
                    _cache[fileIndex].AppVersion = _appVersion;
                }
                else
                {
                    Add(fileName);
                }

                UpdateCache(subdirectory);
            }

            return success;
        }

        /// <summary>
        /// Reads straight through the delegate without consulting or updating the index.
        /// </summary>
        public byte[] LoadFileData(string subdirectory, string fileName)
        {
            return _getFile((subdirectory, fileName));
        }

        /// <summary>
        /// Only names the delegate reports as deleted are removed from the index, and the index is
        /// rewritten only when at least one file was deleted.
        /// </summary>
        public List<string> DeleteFiles(string subdirectory, List<string> fileNamesToDelete)
        {
            var deletedFileNames = _deleteFiles((subdirectory, fileNamesToDelete));

            if (deletedFileNames.Count > 0)
            {
                _cache.RemoveAll(f => deletedFileNames.Contains(f.FileName));
                UpdateCache(subdirectory);
            }
            
            return deletedFileNames;
        }

        /// <summary>
        /// Reflects the in-memory index rather than the disk, so it can include
        /// wrcFirmwareData.json.
        /// </summary>
        public List<string> GetFileNames()
        {
            return _cache.Select(f => f.FileName).ToList();
        }

        /// <summary>
        /// Files stay on disk. Blanking every version makes each entry fail the version check on
        /// the next LoadCache, unless `_appVersion` is itself empty, so all indexed files are then
        /// deleted.
        /// </summary>
        public void ResetCache(string subdirectory)
        {
            foreach(var item in _cache)
            {
                item.AppVersion = string.Empty;
            }

            UpdateCache(subdirectory);
        }

        /// <summary>
        /// An unknown name does nothing and triggers no write.
        /// </summary>
        public void ResetFailCount(string subdirectory, string fileName)
        {
            var file = _cache.Find(f => f.FileName == fileName);
            if (file != null)
            {
                file.FailCount = 0;
                UpdateCache(subdirectory);
            }
        }

        /// <summary>
        /// An unknown name does nothing. The count saturates: 2 becomes 3, and 3 would become 4 but
        /// is clamped back to 3.
        /// </summary>
        public void IncrementFailCount(string subdirectory, string fileName)
        {
            var file = _cache.Find(f => f.FileName == fileName);
            if (file != null)
            {
                file.FailCount += 1;
                if (file.FailCount > _maxAttempts)
                {
                    file.FailCount = _maxAttempts;
                }

                UpdateCache(subdirectory);
            }
        }

        /// <summary>
        /// One index entry. The JsonProperty names fix the camelCase keys used in the JSON index
        /// file.
        /// </summary>
        private class FirmwareCacheData
        {
            public const int MaxAttempts = 3;

            [JsonProperty("fileName")]
            public string FileName { get; set; }
            [JsonProperty("appVersion")]
            public string AppVersion { get; set; }
            [JsonProperty("failCount")]
            public int FailCount { get; set; }
        }
    }
}
