/*
 * Downloads and caches firmware images from the update service for two families, Redbox devices
 * and WRC devices, and answers lookups over what it holds. FetchFirmwareFilesAsync and
 * FetchWrcFirmwareFilesAsync read the service's update list, keep the newest valid version per
 * product and component, and record metadata in static lists. UpdateCache then fills the shared
 * in-memory file table from the local cache or by download, and deletes cached files that are no
 * longer listed. All state is static and shared across instances. SetActiveFirmwareData must run
 * after a Redbox fetch before the Redbox TryGet methods can find anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.Foundation;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using System.Linq.Expressions;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils;
using Xamarin.Essentials;
using ZalviRen.UpdateService.Reference;
using ZalviRen.UpdateService.SharedModels;
using ZalviRen.Utils.XModem;

namespace ZalviRen.Redbox.Application.Models
{
    /// <summary>
    /// All fields are static, so every instance reads the same lists and file table, and each fetch
    /// replaces them for all callers.
    /// </summary>
    public class FirmwareRepository
    {
        private static readonly ILog Log = LogProvider.For<FirmwareRepository>();
        /// <summary>
        /// WRC firmware metadata from the last WRC fetch. When it is empty, the WRC lookup methods
        /// reload it from the cache's data file.
        /// </summary>
        private static List<WrcFirmwareData> _wrcFirmwareData = new List<WrcFirmwareData>();
        /// <summary>
        /// Redbox metadata for every processed channel, including main-app entries that were not
        /// downloaded because their major version is below HardwareRevision2.
        /// </summary>
        private static List<FirmwareData> _firmwareData = new List<FirmwareData>();
        /// <summary>
        /// Subset of _firmwareData for one channel, chosen by SetActiveFirmwareData. All Redbox
        /// TryGet methods search only this list.
        /// </summary>
        private static List<FirmwareData> _activeFirmwareData = new List<FirmwareData>();
        /// <summary>
        /// File bytes keyed by file name, shared by the Redbox and WRC paths. Each fetch replaces
        /// it with an empty table, so a WRC fetch drops the Redbox images loaded by an earlier
        /// Redbox fetch, and the reverse.
        /// </summary>
        private static Dictionary<string, IFile> _firmwareFiles = new Dictionary<string, IFile>();
        /// <summary>
        /// Maps a service component string to a Redbox firmware type. Indexing it with a component
        /// that is not a key throws KeyNotFoundException, which would abort
        /// FetchFirmwareFilesAsync.
        /// </summary>
        private static readonly Dictionary<string, RedboxFirmwareType> _firmwareTypeFromComponent = new Dictionary<string, RedboxFirmwareType>
        {
            { "mg", RedboxFirmwareType.AppMain },
            { "mg13", RedboxFirmwareType.AppSensormatics },
            { "fg13", RedboxFirmwareType.AppSensormaticsGateway },
            { "bg", RedboxFirmwareType.AppGateway },
            { "bg21", RedboxFirmwareType.NetBle },
            { "maxzonm5", RedboxFirmwareType.MaxzonControl },
            { "stm32l07", RedboxFirmwareType.Setup }
        };

        private const string WrcFirmwareNamespace = "wrc";
        private const string WrcAppComponentString = "app";
        private const string WrcStackComponentString = "stack";
        /// <summary>
        /// Percentage of WRC progress reported once the update list has been fetched. The remaining
        /// 80 points are spread evenly over the file downloads.
        /// </summary>
        private const int _jsonProgress = 20;

        /// <summary>
        /// Update item that also carries its parsed version, so filter predicates can compare
        /// versions without parsing again.
        /// </summary>
        public class UpdateItemEx : UpdateItem
        {
            public UpdateItemEx(UpdateItem item) : base(item.Namespace, item.Channel, item.Product, item.Component, item.Version, item.File)
            {
                // An unparseable version leaves NumericVersion null instead of throwing, so one
                // bad entry does not stop the whole list from being wrapped.
                try
                {
                    _numericVersion = NumericVersion.Parse(item.Version);
                }
                catch (Exception)
                {
                    _numericVersion = null;
                }
            }

            private NumericVersion _numericVersion;
            public NumericVersion NumericVersion
            {
                get => _numericVersion;
                private set => _numericVersion = value;
            }
        }

        private const string RedboxFirmwareNamespace = "redbox";

        // Filenames containing these fragments require special handling
        private const string REcydFilenameFragment = "recyd";  // REcyD is actually both MG and MG13, but the reset is RedboxMg13ComponentString

        // These are Redbox component names
        private const string RedboxMgComponentString = "mg";
        private const string RedboxMg13ComponentString = "mg13";
        private const string RedboxFgComponentString = "fg13";  // Gateway app on an RGD
        private const string RedboxBgComponentString = "bg";  // Bluetooth (Silabs)
        private const string RedboxBg21ComponentString = "bg21";  // Bluetooth (Dialog)
        private const string RedboxStm32l07ComponentString = "stm32l07";  // SETUP bootloader
        private const string RedboxMaxzonm5ComponentString = "maxzonm5";  // MAXZONE Display Firmware
        // HardwareRevision2 is the hardware with the STM32l07, which opens the possibility of runtime hardware revision detection in future.
        public const int HardwareRevision2 = 2;

        /// <summary>
        /// Splits one channel's items into three lists: application images (mg, mg13, fg13), BLE
        /// radio images (bg, bg21) and extension images (stm32l07, maxzonm5). Each list is narrowed
        /// by that component's version limits. The filter arrays are read by fixed index: 0 mg, 1
        /// mg13, 2 fg13, 3 bg, 4 bg21, 5 stm32l07, 6 maxzonm5, so both arrays need at least seven
        /// entries.
        /// </summary>
        public static void ApplyFirmwareFilter(List<UpdateItemEx> list, FirmwareRepositoryFilter filter, out List<UpdateItemEx> applicationList, out List<UpdateItemEx> bleList, out List<UpdateItemEx> extList)
        {
            applicationList = new List<UpdateItemEx>();
            bleList = new List<UpdateItemEx>();
            extList = new List<UpdateItemEx>();

            // Filters have to be declared separately for evaluation via Enumerable.Where later
            var filterExpressionMg = GetFilterPredicate(RedboxMgComponentString, filter.CommonFilters[0], filter.SpecificFilters[0]);
            var filterExpressionMgGw = GetFilterPredicate(RedboxFgComponentString, filter.CommonFilters[2], filter.SpecificFilters[2]);
            var filterExpressionMg13 = GetFilterPredicate(RedboxMg13ComponentString, filter.CommonFilters[1], filter.SpecificFilters[1]);
            var filterExpressionBle = GetFilterPredicate(RedboxBgComponentString, filter.CommonFilters[3], filter.SpecificFilters[3]);
            var filterExpressionBleDialog = GetFilterPredicate(RedboxBg21ComponentString, filter.CommonFilters[4], filter.SpecificFilters[4]);
            var filterExpressionSetupBootloader = GetFilterPredicate(RedboxStm32l07ComponentString, filter.CommonFilters[5], filter.SpecificFilters[5]);
            var filterExpressionMaxzone = GetFilterPredicate(RedboxMaxzonm5ComponentString, filter.CommonFilters[6], filter.SpecificFilters[6]);

            // Files handling for legacy MG and MG13 - both can contain REcyD in their filenames, which means we
            // need special handling to package MG13 in one rupdate along with RSM. The detection to separate the
            // two lists should take filename as well as component into account.
            var listNonReCyd = list.Where(i => !i.File.ToLower().Contains(REcydFilenameFragment)).ToList();
            // GetFilterPredicate matches the mg13 filter against component "mg". The REcyD split
            // is therefore what decides whether an "mg" item is checked against the mg limits or
            // the mg13 limits. For example, an "mg" item whose file name contains "recyd" in any
            // case only passes the index 1 limits.
            var listReCyd = list.Where(i => i.File.ToLower().Contains(REcydFilenameFragment)).ToList();
            // Each compiled predicate is applied to the list that suits it. The mg and fg13
            // predicates see only non-REcyD files, while the BLE and extension predicates below
            // see the full list.
            applicationList = listNonReCyd.Where(filterExpressionMg.Compile()).ToList();
            applicationList.AddRange(listNonReCyd.Where(filterExpressionMgGw.Compile()).ToList());
            applicationList.AddRange(listReCyd.Where(filterExpressionMg13.Compile()).ToList());

            // Files handling for Radio updates and extension and firmware
            var filter1 = list.Where(filterExpressionBle.Compile()).ToList();
            filter1.AddRange(list.Where(filterExpressionBleDialog.Compile()).ToList());
            bleList = filter1;
            
            var filter2 = list.Where(filterExpressionSetupBootloader.Compile()).ToList();
            filter2.AddRange(list.Where(filterExpressionMaxzone.Compile()).ToList());
            extList = filter2;
        }

        /// <summary>
        /// Rebuilds Redbox firmware metadata and file bytes for every channel the filter uses. For
        /// each channel and product, it keeps the newest parseable version of the application, BLE
        /// and extension images, records them as FirmwareData, and hands the unique file names to
        /// UpdateCache. FirmwareStored receives (files held so far, files to fetch) before each
        /// file.
        /// </summary>
        public static async Task FetchFirmwareFilesAsync(FirmwareCache cache, FirmwareRepositoryFilter filter, Action<int, int> FirmwareStored)
        {
            // State is reset before any network call. If the fetch then fails, the previous
            // metadata and files are already gone.
            _firmwareData = new List<FirmwareData>();
            _firmwareFiles = new Dictionary<string, IFile>();
            using (var firmwareProvider = new ServiceReference(Configuration.FotaUrl))
            {
                Log.Info($"Fetching firmware data from server {Configuration.FotaUrl}...");
                var allData =
                    (await firmwareProvider.GetAllUpdatesAsnc().ConfigureAwait(false)).Where(l =>
                                                                                                 l.Namespace ==
                                                                                                 RedboxFirmwareNamespace &&
                                                                                                 l.Scope ==
                                                                                                 UpdateScope.File)
                                                                                       .ToList();

                var filesToBeDownloaded = new Dictionary<string, UpdateItem>();

                // The update list is fetched once, then re-filtered for each channel.
                foreach (string channel in filter.AllUsedChannels)
                {
                    Log.Info($"Processing firmware from {channel} channel...");
                    var fullList = allData.Where(l =>
                                                     l.Channel ==
                                                     channel &&
                                                     l.Namespace ==
                                                     RedboxFirmwareNamespace &&
                                                     l.Scope ==
                                                     UpdateScope.File)
                                          .Select(l => new UpdateItemEx(l))
                                          .ToList();
                    ApplyFirmwareFilter(fullList, filter,
                                        out List<UpdateItemEx> applicationList,
                                        out List<UpdateItemEx> bleList,
                                        out List<UpdateItemEx> extList);
                    // Products are taken from the application list only. A product that has BLE or
                    // extension items but no application item is never visited, so none of its
                    // files are kept.
                    var channelProducts = applicationList.Select(i => i.Product.ToLower()).Distinct();
                    var combinedList = new List<UpdateItem>();
                    foreach (var product in channelProducts)
                    {
                        var appFiles = applicationList.Where(d => d.Product.ToLower() == product).ToList();
                        var bleFiles = bleList.Where(d => d.Product.ToLower() == product).ToList();
                        var extFiles = extList.Where(d => d.Product.ToLower() == product).ToList();
                        var filteredAppList = new List<UpdateItem>();
                        foreach (var firmwareItem in appFiles)
                        {
                            // Parsing here only screens out items whose version text cannot be
                            // parsed. The same check repeats for the BLE and extension lists
                            // below, each with its own analytics label.
                            try
                            {
                                NumericVersion.Parse(firmwareItem.Version);
                                filteredAppList.Add(firmwareItem);
                            }
                            catch (Exception e)
                            {
                                AppAnalytics.TrackException(e, "Application version missing",
                                    new Dictionary<string, string>
                                    {
                                        ["version"] = firmwareItem.Version
                                    });
                                Log.Debug(e.ToString());
                            }
                        }
                        var filteredBleList = new List<UpdateItem>();
                        foreach (var firmwareItem in bleFiles)
                        {
                            try
                            {
                                NumericVersion.Parse(firmwareItem.Version);
                                filteredBleList.Add(firmwareItem);
                            }
                            catch (Exception e)
                            {
                                AppAnalytics.TrackException(e, "BLE version missing",
                                    new Dictionary<string, string>
                                    {
                                        ["version"] = firmwareItem.Version
                                    });
                                Log.Debug(e.ToString());
                            }
                        }
                        var filteredExtList = new List<UpdateItem>();
                        foreach (var firmwareItem in extFiles)
                        {
                            try
                            {
                                NumericVersion.Parse(firmwareItem.Version);
                                filteredExtList.Add(firmwareItem);
                            }
                            catch (Exception e)
                            {
                                AppAnalytics.TrackException(e, "Ext version missing",
                                    new Dictionary<string, string>
                                    {
                                        ["version"] = firmwareItem.Version
                                    });
                                Log.Debug(e.ToString());
                            }
                        }
                        // Only parseable items reach this sort, so parsing again in the key
                        // selector cannot throw. For example, versions 2.1.0 and 2.10.0 order by
                        // number, and 2.10.0 wins.
                        var newestApp = filteredAppList.OrderByDescending(l => NumericVersion.Parse(l.Version)).FirstOrDefault();
                        var newestBle = filteredBleList.OrderByDescending(l => NumericVersion.Parse(l.Version)).FirstOrDefault();
                        var newestExt = filteredExtList.OrderByDescending(l => NumericVersion.Parse(l.Version)).FirstOrDefault();
                        if (newestApp != null)
                        {
                            combinedList.Add(newestApp);
                        }
                        else
                        {
                            Log.Debug($"Missing Application file for: {product}");
                        }
                        if (newestBle != null)
                        {
                            combinedList.Add(newestBle);
                        }
                        else
                        {
                            Log.Debug($"Missing Ble file for: {product}");
                        }

                        // A missing extension image is not logged, unlike a missing application or
                        // BLE image, and the product still keeps whatever else was found.
                        if (newestExt != null)
                        {
                            combinedList.Add(newestExt);
                        }
                    }

                    foreach (var firmwareData in combinedList)
                    {
                        // The file name is the last segment of the update path. It is the key for
                        // the download table, the in-memory file table and the local cache.
                        var fileName = firmwareData.UpdatePath.Split('/').Last();
                        var firmware = new FirmwareData
                        {
                            Channel = channel,
                            Version = NumericVersion.Parse(firmwareData.Version),
                            FirmwareType = _firmwareTypeFromComponent[firmwareData.Component],
                            FileName = fileName,
                            Product = firmwareData.Product
                        };
                        _firmwareData.Add(firmware);
                        // A main-app image whose first version element is below 2 is still
                        // recorded in _firmwareData, so TryGetFirmwareData can return it. However,
                        // it is never downloaded, so GetFirmwareFile throws for it. Example:
                        // version 1.4.2 has element 0 equal to 1, which is below 2, so it is
                        // skipped.
                        var ignore = firmware.FirmwareType == RedboxFirmwareType.AppMain && firmware.Version.Version[0] < HardwareRevision2;
                        if (ignore)
                        {
                            Log.Debug($"1.x file filtered: {fileName}");
                        }
                        // Channels that share a file name download it once. The first channel that
                        // lists the name keeps its UpdateItem.
                        if (!filesToBeDownloaded.ContainsKey(fileName) && !ignore )
                        {
                            filesToBeDownloaded[fileName] = firmwareData;
                            Log.Debug($"{channel} channel requires {fileName}");
                        }
                    }
                    Log.Info($"Found {fullList.Count} firmware files.");
                }

                // Exclusive size bounds for reusing a Redbox file already in the cache. A cached
                // file of 100000 bytes or less, or 400000 bytes or more, is downloaded again.
                var fileConstraints = (100000, 400000);

                // With nothing to download, UpdateCache is skipped, so stale cached files are not
                // deleted, and _firmwareFiles stays empty after the reset above.
                if (filesToBeDownloaded.Count > 0)
                {
                    Log.Info($"Starting nlair cache update");
                    await UpdateCache(cache, FirmwareStored, firmwareProvider, filesToBeDownloaded, fileConstraints,
                                "nlair");
                }
                else
                {
                    Log.Warn("No firmware files listed to be downloaded... FOTA issue? Cache will not be updated...");
                }
            }
        }

        /// <summary>
        /// WRC counterpart of FetchFirmwareFilesAsync for the single configured channel. It keeps
        /// the newest parseable "app" and "stack" item per product, downloads them into the "wrc"
        /// cache subdirectory, and persists the metadata. Progress goes to FirmwareStored as
        /// (percent, 1), not as a file count.
        /// </summary>
        public static async Task FetchWrcFirmwareFilesAsync(FirmwareCache cache, Action<int, int> FirmwareStored)
        {
            _wrcFirmwareData = new List<WrcFirmwareData>();
            _firmwareFiles = new Dictionary<string, IFile>();
            var wrcChannel = Configuration.FirmwareChannel;
            using (var firmwareProvider = new ServiceReference(Configuration.FotaUrl))
            {
                Log.Info("Fetching WRC firmware data from server...");
                var allData = await firmwareProvider.GetAllUpdatesAsnc().ConfigureAwait(false);
                // The first progress report, 20%, is sent as soon as the update list arrives,
                // before any filtering.
                FirmwareStored(_jsonProgress, 1);

                var filesToBeDownloaded = new Dictionary<string, UpdateItem>();

                Log.Info($"Processing firmware from {wrcChannel} channel...");
                var fullList = allData.Where(l =>
                                                 l.Channel == wrcChannel &&
                                                 l.Namespace == WrcFirmwareNamespace &&
                                                 l.Scope == UpdateScope.File)
                                      .Select(l => new UpdateItemEx(l))
                                      .ToList();
                Log.Info($"Found {fullList.Count} firmware files.");
                var appList = fullList.Where(l => l.Component == WrcAppComponentString).ToList();
                var stackList = fullList.Where(l => l.Component == WrcStackComponentString).ToList();
                // As in the Redbox path, products come from the app list, so a product with only
                // stack items gets no firmware.
                var channelProducts = appList.Select(i => i.Product.ToLower()).Distinct();
                var combinedList = new List<UpdateItem>();
                foreach (var product in channelProducts)
                {
                    // Each call appends at most one item, the newest valid one, so a product
                    // contributes zero to two entries.
                    FilterInvalidVersions(appList, product, combinedList);
                    FilterInvalidVersions(stackList, product, combinedList);
                }

                foreach (var firmwareData in combinedList)
                {
                    var fileName = firmwareData.UpdatePath.Split('/').Last();
                    // Any component other than "app" is typed as BleStack. Only "app" and "stack"
                    // items reach this loop.
                    var firmwareType = WrcFirmwareType.BleStack;
                    if (firmwareData.Component == WrcAppComponentString)
                    {
                        firmwareType = WrcFirmwareType.Application;
                    }
                    var firmware = new WrcFirmwareData
                    {
                        Channel = wrcChannel,
                        Version = NumericVersion.Parse(firmwareData.Version),
                        FirmwareType = firmwareType,
                        FileName = fileName,
                        Product = firmwareData.Product
                    };
                    _wrcFirmwareData.Add(firmware);
                    if (!filesToBeDownloaded.ContainsKey(fileName))
                    {
                        filesToBeDownloaded[fileName] = firmwareData;
                        Log.Debug($"{wrcChannel} channel requires {fileName}");
                    }
                }

                // Any cached WRC file between 1 and 999999 bytes is reused.
                var fileConstraints = (0, 1000000);
                // Unlike the Redbox path, this runs even with nothing to download. With an empty
                // table the loop body never runs, so the progress division by the file count is
                // never reached, and all cached names are passed to DeleteFiles.
                await UpdateCache(cache, FirmwareStored, firmwareProvider, filesToBeDownloaded, fileConstraints,
                            WrcFirmwareNamespace);
                // The metadata is written after UpdateCache because UpdateCache fills in each
                // entry's FileSize.
                cache.UpdateWrcFirmwareDataFile(_wrcFirmwareData);
            }
        }

        /// <summary>
        /// For each wanted file, it uses the cached copy when that copy's length is strictly inside
        /// fileConstraints, and otherwise downloads the file and saves it to the cache. Every name
        /// that is used is removed from the local copy of the cache listing, so the names left at
        /// the end are the ones no longer wanted, and these are deleted from the subdirectory. The
        /// subdirectory string also selects the progress style: "nlair" reports counts before each
        /// file, and "wrc" reports percentages after each file and records sizes.
        /// </summary>
        private static async Task UpdateCache(FirmwareCache cache, Action<int, int> FirmwareStored,
                                              ServiceReference firmwareProvider,
                                              Dictionary<string, UpdateItem> filesToBeDownloaded,
                                              (int, int) fileConstraints, string subdirectory)
        {
            // The name list is read once up front and then altered locally. The cache's own
            // listing is changed only through SaveFile and DeleteFiles.
            var savedFirmwareFiles = cache.GetFileNames();

            int targetDownloadCount = filesToBeDownloaded.Count;
            foreach (var file in filesToBeDownloaded)
            {
                int size = 0;
                var firmwareData = file.Value;
                var fileName = file.Key;

                if (subdirectory == "nlair")
                {
                    // The count is taken before this file is handled. It runs from 0 to N-1 over N
                    // files and is never reported as N.
                    FirmwareStored(_firmwareFiles.Count(), targetDownloadCount);
                }

                var fileLoadedFromLocalStorage = false;
                if (savedFirmwareFiles.Contains(fileName))
                {
                    var data = cache.LoadFileData(subdirectory, fileName);
                    // A cached file outside the bounds falls through to the download below, which
                    // overwrites it through SaveFile.
                    if (data.Length > fileConstraints.Item1 && data.Length < fileConstraints.Item2)
                    {
                        Log.Info($"Loading file {fileName} from local storage");
                        _firmwareFiles[fileName] = new GenericFile(data);
                        fileLoadedFromLocalStorage = true;
                        savedFirmwareFiles.Remove(fileName);
                        size = data.Length;
                    }
                }
                if (!fileLoadedFromLocalStorage)
                {
                    Log.Info($"Downloading file {firmwareData.UpdatePath}");
                    AppAnalytics.TrackEvent(new Dictionary<string, string>
                    {
                        ["updatePath"] = firmwareData.UpdatePath
                    });
                    using (var stream = await firmwareProvider.GetUpdateFileAsync(firmwareData).ConfigureAwait(false))
                    {
                        // The buffer is sized from the stream length, so this relies on the
                        // returned stream reporting its length.
                        var data = new byte[stream.Length];
                        await stream.ReadAsync(data, 0, data.Length);
                        _firmwareFiles[fileName] = new GenericFile(data);
                        cache.SaveFile(subdirectory, fileName, data);
                        savedFirmwareFiles.Remove(fileName);
                        size = data.Length;
                    }
                }
                if (subdirectory == WrcFirmwareNamespace)
                {
                    var wrcFirmwareData = _wrcFirmwareData.FirstOrDefault(fd => fd.FileName.Equals(fileName));
                    if (wrcFirmwareData != null)
                    {
                        wrcFirmwareData.FileSize = size;
                    }
                    
                    // Example: with 4 files to fetch, after the second file this is 20 + 2 * 80 /
                    // 4 = 60. Multiplying before dividing keeps integer division from dropping to
                    // 0 when there are more than 80 files.
                    var wrcProgress = _jsonProgress + _firmwareFiles.Count() * (100 - _jsonProgress) / targetDownloadCount;
                    FirmwareStored(wrcProgress, 1);
                }
            }
            if (savedFirmwareFiles.Count > 0)
            {
                var deletedFiles = cache.DeleteFiles(subdirectory, savedFirmwareFiles);
                // Names that DeleteFiles did not report as deleted are logged as errors but
                // otherwise ignored.
                var undeletedFiles = savedFirmwareFiles.Where(f => !deletedFiles.Contains(f)).ToList();
                foreach (var d in deletedFiles)
                {
                    Log.Info($"Deleted local firmware file {d}");
                }
                foreach (var f in undeletedFiles)
                {
                    Log.Error($"Failed to delete local firmware file {f}");
                }
            }
        }

        /// <summary>
        /// Appends to downloadList the newest item for one product whose version parses, and
        /// appends nothing when no item qualifies. Products are compared lower-cased, so the caller
        /// must pass a lower-case product.
        /// </summary>
        private static void FilterInvalidVersions(List<UpdateItemEx> firmwareList, string product, List<UpdateItem> downloadList)
        {
            var firmwareItems = firmwareList.Where(d => d.Product.ToLower() == product).ToList();
            var filteredList = new List<UpdateItem>();
            foreach (var firmwareItem in firmwareItems)
            {
                try
                {
                    NumericVersion.Parse(firmwareItem.Version);
                    filteredList.Add(firmwareItem);
                }
                catch (Exception e)
                {
                    AppAnalytics.TrackException(e, $"{firmwareItem.Component} version missing", 
                    new Dictionary<string, string>()
                    {
                        ["version"] = firmwareItem.Version
                    });
                    Log.Debug(e.ToString());
                }
            }
            var newest = filteredList.OrderByDescending(l => NumericVersion.Parse(l.Version)).FirstOrDefault();
            if (newest != null)
            {
                downloadList.Add(newest);
            }
        }

        /// <summary>
        /// Copies this channel's entries from _firmwareData into _activeFirmwareData, then passes
        /// FirmwareDownloaded one anonymous object per entry with the type, version text and
        /// lower-case product. The site key is used only for analytics and logging. A channel that
        /// was not fetched gives an empty active list.
        /// </summary>
        public void SetActiveFirmwareData(string siteKey, string channel, Action<List<object>> FirmwareDownloaded)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["siteKey"] = siteKey,
                ["channel"] = channel,
            });
            Log.Debug($"Setting firmware channel {channel} for {siteKey}");
            _activeFirmwareData = _firmwareData.Where(data => data.Channel == channel).ToList();
            List<object> firmwareVersionInfo = new List<object>();
            foreach (var firmware in _activeFirmwareData)
            {
                firmwareVersionInfo.Add(new
                {
                    firmwareType = firmware.FirmwareType,
                    version = firmware.Version.ToString(),
                    product = firmware.Product.ToLower()
                });
            }

            FirmwareDownloaded(firmwareVersionInfo);
        }

        /// <summary>
        /// Builds the predicate "component matches AND version is within its limit". A product that
        /// is a key in filters must have a version at or below its own limit. Any other product
        /// must be at or below commonVersion, or passes at any version when commonVersion is null.
        /// Example: filters {P: 3.2.0}, common 3.0.0 gives P 3.1.0 passes, Q 3.1.0 fails, Q 2.9.0
        /// passes. Product keys are matched as written, with case significant.
        /// </summary>
        private static Expression<Func<UpdateItemEx, bool>> GetFilterPredicate(string component, NumericVersion commonVersion, Dictionary<string, NumericVersion> filters)
        {
            Expression<Func<UpdateItemEx, bool>> filterExpressionComp = i =>
                    (i.Component == (component == RedboxMg13ComponentString ? RedboxMgComponentString : component));
            Expression<Func<UpdateItemEx, bool>> filterExpressionCommon;
            if (commonVersion == null)
            {
                filterExpressionCommon = i => !filters.Keys.Contains(i.Product);
            }
            else
            {
                Log.Info($"Firmware {component} common filter: {commonVersion}");
                filterExpressionCommon = i =>
                    ((!filters.Keys.Contains(i.Product) && i.NumericVersion <= commonVersion));
            }

            filterExpressionCommon = filterExpressionCommon.Or(i => filters.Keys.Contains(i.Product)
                                    && i.NumericVersion <= filters[i.Product]);

            return filterExpressionComp.And(filterExpressionCommon);
        }

        /// <summary>
        /// Reads straight from the in-memory table, so it throws KeyNotFoundException for any file
        /// that the last Redbox fetch did not load.
        /// </summary>
        public ZalviRen.Utils.XModem.IFile GetFirmwareFile(FirmwareData firmwareData)
        {
            return _firmwareFiles[firmwareData.FileName];
        }

        /// <summary>
        /// Loads a WRC file lazily. It returns the in-memory copy, or reads it from the "wrc" cache
        /// subdirectory and keeps it. It returns null when the name is in neither place.
        /// </summary>
        public ZalviRen.Utils.XModem.IFile GetWrcFirmwareFile(FirmwareCache cache, WrcFirmwareData firmwareData)
        {
            var fileName = firmwareData.FileName;
            if (!_firmwareFiles.TryGetValue(fileName, out IFile file))
            {
                if (cache.GetFileNames().Contains(fileName))
                {
                    var data = cache.LoadFileData(WrcFirmwareNamespace, fileName);
                    Log.Info($"Loading file {fileName} from local storage");
                    _firmwareFiles[fileName] = new GenericFile(data);
                    file = _firmwareFiles[fileName];
                }
            }
            return file;
        }

        /// <summary>
        /// For each WRC firmware type, it picks the highest-version entry whose product ends with
        /// deviceType, with case significant. Metadata comes from the cache when nothing is in
        /// memory. It returns true when at least one type was found, so a caller may get an
        /// application without a stack, or the reverse.
        /// </summary>
        public bool TryGetWrcFirmwareData(FirmwareCache cache, string deviceType, out Dictionary<WrcFirmwareType, WrcFirmwareData> firmwareData)
        {
            firmwareData = new Dictionary<WrcFirmwareType, WrcFirmwareData>();
            if (!_wrcFirmwareData.Any())
            {
                _wrcFirmwareData = cache.GetWrcFirmwareData();
            }
            foreach (WrcFirmwareType firmwareType in Enum.GetValues(typeof(WrcFirmwareType)))
            {
                var requestedFirmwareData = _wrcFirmwareData.Where(fw => fw.FirmwareType == firmwareType && fw.Product.EndsWith(deviceType));
                if (requestedFirmwareData.Any())
                {
                    firmwareData[firmwareType] = requestedFirmwareData.MaxBy(data => data.Version);
                }
            }

            return firmwareData.Any();
        }

        public List<object> GetWrcFirmwareVersions(FirmwareCache cache)
        {
            var firmwareVersionInfo = new List<object>();
            if (!_wrcFirmwareData.Any())
            {
                _wrcFirmwareData = cache.GetWrcFirmwareData();
            }

            if (_wrcFirmwareData.Any())
            {
                // Only 8-character product names are reported, and the device type is everything
                // after the first four characters, upper-cased. A 9-character product name is
                // silently left out.
                _wrcFirmwareData.Where(fd => fd.Product.Length == 8).ToList().ForEach(fd =>
                {
                    firmwareVersionInfo.Add(new
                    {
                        deviceType = fd.Product.Substring(4).ToUpper(),
                        firmwareType = (byte)fd.FirmwareType,
                        version = fd.Version.ToString(),
                    });
                });
            }

            return firmwareVersionInfo;
        }

        /// <summary>
        /// Matches product without regard to case, searches only the active channel, and returns
        /// the highest version among matches. It returns false, with firmwareData null, when
        /// SetActiveFirmwareData has not run or nothing matches.
        /// </summary>
        public bool TryGetFirmwareData(RedboxFirmwareType firmwareType, string product, out FirmwareData firmwareData)
        {
            product = product.ToLower();

            var activeFirmwareData =
                _activeFirmwareData.Where(fw => fw.FirmwareType == firmwareType && fw.Product.ToLower() == product).ToList();
            if (activeFirmwareData.Count() == 0)
            {
                firmwareData = null;
                Log.Info($"Failed to get firmware file: firmwareType={firmwareType} product={product}");
            }
            else
            {
                firmwareData = activeFirmwareData.MaxBy(data => data.Version);
            }

            return firmwareData != null;
        }

        /// <summary>
        /// Same as the overload above but ignores product, so it returns the highest version of
        /// this type across all products in the active channel.
        /// </summary>
        public bool TryGetFirmwareData(RedboxFirmwareType firmwareType, out FirmwareData firmwareData)
        {
            var activeFirmwareData = _activeFirmwareData.Where(fw => fw.FirmwareType == firmwareType).ToList();
            if (activeFirmwareData.Count() == 0)
            {
                firmwareData = null;
            }
            else
            {
                firmwareData = activeFirmwareData.MaxBy(data => data.Version);
            }

            return firmwareData != null;
        }
        
        /// <summary>
        /// Reports the version of whatever the product-agnostic TryGetFirmwareData selects, and
        /// null when nothing matches.
        /// </summary>
        public bool TryGetFirmwareVersion(RedboxFirmwareType firmwareType, out NumericVersion newVersion)
        {
            if(TryGetFirmwareData(firmwareType, out var firmwareData))
            {
                newVersion = firmwareData.Version;
                return true;
            }

            newVersion = null;
            return false;
        }
    }
}
