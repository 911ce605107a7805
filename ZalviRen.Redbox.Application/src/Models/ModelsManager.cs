/*
 * Builds the cloud client, the entity tables and the web API facade, then runs user sessions, site
 * selection and periodic sync against them. The constructor picks cloud or mock mode, creates
 * every table and routes the tables' change events to App.Respond. InitAsync must then define
 * those tables on one local SQLite store before the client's sync context is initialized. Session
 * and site methods narrow table filters and sync, and end by starting a repeating worker. That
 * worker syncs passively while the cloud is reachable and BLE is idle. The nLight Air half of this
 * partial class supplies the table setup and sync order used here.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Redbox.Application.Models.Sync;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils;
using ZalviRen.Utils.Network;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core.Addresses;
using Microsoft.Identity.Client;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Models
{
    public partial class ModelsManager
    {
        public delegate void SimulatorSiteSelectedEventHandler(string selectedSiteId);

        protected MobileServiceClient Client;
        public IWebApi WebApi;
        public ScanResponseCache<IBleDevice> ScanResponses;
        private RepeatingTask _syncWorker;
        /// <summary>
        /// Mock mode means there is no cloud client, so a client build that throws in the
        /// constructor also leaves the manager mock-only for InitAsync and the selection methods.
        /// </summary>
        private bool _mockOnly => Client == null;
        /// <summary>
        /// Passed to WebApi.Authenticate each time a site is selected.
        /// </summary>
        public string CurrentADUserUuid;
        public UserInfo UserInfo;
        /// <summary>
        /// Guid.Empty means no device id has been obtained yet, and nLightAirAllocateIdsAsync
        /// requests no ID banks until a session init sets it.
        /// </summary>
        public Guid CurrentUserMobileDeviceId = Guid.Empty;
        /// <summary>
        /// Prefix added to event names sent through App.Respond. nLight Air uses the empty prefix,
        /// so its events keep bare names such as "groups:updated", while CLS gets
        /// "cls.groups:updated". Table handlers cast a product type int to this key.
        /// </summary>
        public Dictionary<ApplicationAspect, string> PrefixByAspect = new Dictionary<ApplicationAspect, string>()
        {
            { ApplicationAspect.nLightAir, "" },
            { ApplicationAspect.WRC, "wrc." },
            { ApplicationAspect.CLS, "cls." },
            { ApplicationAspect.NConfig, "NConfig." }
        };
        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check; it is raised with the
        /// site id when a site is selected in mock mode.
        /// </summary>
        public event SimulatorSiteSelectedEventHandler SimulatorSiteSelected = (a) => { };

        protected App App;
        protected DefaultSyncHandler ConflictHandler;

        public SitesTable Sites;
        public EntityTable<EntityTypes.Group, ApplicationTypes.Group> Groups;
        public SiteAssignmentsTable SiteAssignments;
        public DevicesTable Devices;
        public FirmwareRepository FirmwareRepository;
        public FirmwareCache FirmwareCache;
        public EntityTable<EntityTypes.EdgeDevice, ApplicationTypes.EdgeDevice> EdgeDevices;
        public RssiThreshold RssiThreshold;
        public int CurrentUserId;
        public string CurrentSiteId;
        public SiteTokensPackage CurrentSiteTokens;
        public Dictionary<string, string> SitesChannel;
        public string DefaultChannel;
        public EdgeDeviceDiscoveryConstants EdgeDeviceDiscoveryConstants;
        public SyncTimingConstants SyncTimingConstants;
        public EntityTable<EntityTypes.WrcGroup, ApplicationTypes.WrcGroup> WrcGroups;
        public EntityTable<EntityTypes.WrcDevice, ApplicationTypes.WrcDevice> WrcDevices;
        public ConcurrentDictionary<string, string> WrcGroupPasscodes = new ConcurrentDictionary<string, string>();

        public const int MinimumAddressRange = 10;
        public NetworkAddress ReservedAddressStart = ReservedHexIdRange.DefaultReservedRangeStart;
        public int MinimumRfChannelScanResultsSampleCount;

        private static readonly ILog Log = LogProvider.For<ModelsManager>();

        public ModelsManager() : this(null, true) { }

        /// <summary>
        /// Cloud mode needs forceMocks false and Configuration.UseCloud true. Otherwise no client
        /// is built, the tables get a null client and the mock setup supplies the web API.
        /// </summary>
        public ModelsManager(App app, bool forceMocks = false)
        {
            var mocks = forceMocks || !Configuration.UseCloud;
            if (!mocks)
            {
                var settings = Configuration.CloudSettings;
                try
                {
                    App.AuthenticationClient = PublicClientApplicationBuilder.Create(settings.ADClientId)
                        .WithRedirectUri("msal" + settings.ADClientId + "://" + "auth")
                        .WithB2CAuthority(settings.ADAuthority + "/B2C_1A_NCONFIGRP").Build();

                    Client = new MobileServiceClient(settings.Uri
                    , new HttpMessageHandler[] { new HttpClientHandler() }
                    );

                }
                catch (Exception ex)
                {
                    // A failure building either client is tracked and logged, not rethrown, and
                    // Client stays null.
                    AppAnalytics.TrackException(ex, "Mobile Client critical error");
                    Log.Debug("!!! CRITICAL ERROR !!! " + ex.Message);
                }
            }

            ScanResponses = new ScanResponseCache<IBleDevice>();
            this.App = app;
            // NLightAirInitTables creates Sites, Groups and Devices, so it must run before
            // CLSInitTables, which only subscribes to those tables' deletion events.
            NLightAirInitTables(app);
            WrcInitTables(app);
            CLSInitTables(app);

            // The same flag that skipped the client build chooses between mock data with
            // FakeWebApi and the cloud-backed AzureApi.
            if (mocks)
            {
                nLightAirMocksSetup();
            }
            else
            {
                WebApi = new AzureApi(Client);
            }

            FirmwareRepository = new FirmwareRepository();
            // A null app is passed by the parameterless constructor, which then has no app version.
            FirmwareCache = new FirmwareCache(app?.Version);
        }

        public async Task PushAllAsync()
        {
            await nLightAirPushAllAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Background variant used by the sync worker. It discards status text, does not require
        /// the cloud, refreshes the device cache and asks for a partial sync.
        /// </summary>
        private Task PassiveSyncAllAsync()
        {
            return SyncAllAsync((status) => { }, false, true, true);
        }

        /// <summary>
        /// Delegates entirely to nLightAirSyncAllAsync, which fixes the table order.
        /// </summary>
        public async Task SyncAllAsync(Action<string> onStatusChanged, bool requireCloud = false,
            bool refreshDeviceCache = true, bool partialSync = true)
        {
            await nLightAirSyncAllAsync(onStatusChanged, requireCloud, refreshDeviceCache, partialSync)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Acts only in cloud mode. It defines every synced table on one SQLite store and only then
        /// initializes the client's sync context with the conflict handler, since SQLite store
        /// tables are defined before initialization.
        /// </summary>
        public async Task InitAsync()
        {
            if (_mockOnly)
            {
                return;
            }
            try
            {
                var store = new MobileServiceSQLiteStore(Configuration.CloudSettings.DatabaseFilename);
                NLightAirInitAsync(store);
                WrcInitAsync(store);
                // The handler is created before WrcInitExcludedTablesFromSync, whose
                // null-conditional calls would otherwise do nothing.
                ConflictHandler = new DefaultSyncHandler();
                WrcInitExcludedTablesFromSync();
                await Client.SyncContext.InitializeAsync(store, ConflictHandler).ConfigureAwait(false);
            }
            catch (Exception theArgh)
            {
                // Initialization errors are tracked and logged only, so callers get a completed
                // task either way.
                AppAnalytics.TrackException(theArgh, "Unknown error");
                Log.Debug(theArgh.ToString());
            }
        }

        /// <summary>
        /// Keeps only the advertisement kinds the UI handles: RedboxDevice, NConfigDevice, and BLE
        /// mesh provisioning, proxy and WRC config devices. ClsDevice and any other type are
        /// dropped. Redbox advertisements are also flagged as unknown in place when no cached
        /// entity matches them.
        /// </summary>
        public async Task<List<IBleDevice>> ProcessScanResponses(IEnumerable<IBleDevice> responses)
        {
            List<IBleDevice> onlyRedOrNconfigDevices = new List<IBleDevice>();

            foreach (var response in responses)
            {
                if (response is RedboxDevice redboxAdvertisement)
                {
                    if (redboxAdvertisement.Capabilities.HasFlag(RedboxDeviceCapabilities.IsNconfig))
                    {
                        // For an NConfig-capable Redbox, unknown means its address is not the
                        // default id and no cached edge device has that address. A device still at
                        // the default address is never unknown, even when it is absent from
                        // EdgeDevices.
                        redboxAdvertisement.IsUnknown = (redboxAdvertisement.NetworkAddress !=
                                                            NetworkAddress.RedboxDefaultId)
                                                        && !EdgeDevices.Any(e => e.NetworkAddress == redboxAdvertisement.NetworkAddress);
                    }
                    else
                    {
                        // Other Redbox devices are judged by group id against the Groups cache,
                        // again exempting the default group id.
                        redboxAdvertisement.IsUnknown = redboxAdvertisement.GroupId != GroupId.Default &&
                                                        !Groups.Any(g => g.GroupId == redboxAdvertisement.GroupId);
                    }

                    onlyRedOrNconfigDevices.Add(redboxAdvertisement);
                }
                else if (response is NConfigDevice nconfigAdvertisement)
                {
                    onlyRedOrNconfigDevices.Add(nconfigAdvertisement);
                }
                else if (response is ClsDevice)
                {
                    //do not add
                }
                else if (response is BleMeshProvisioningDevice || response is WrcJalrotraConfigDevice || response is BleMeshProxyDevice)
                {
                    onlyRedOrNconfigDevices.Add(response);
                }
            }

            return onlyRedOrNconfigDevices;
        }

        /// <summary>
        /// Builds the repeating worker once and reuses it across sessions, and later calls only
        /// restart it when it is stopped. The period is read from SyncTimingConstants only when the
        /// worker is first built.
        /// </summary>
        protected void InitSyncWorker()
        {
            if (_syncWorker == null)
            {
                _syncWorker = new RepeatingTask(async delegate
                {
                    // Each tick takes one of three paths. No cloud connection skips the sync, a
                    // BLE link that is disconnected or scanning runs a passive sync, and a BLE
                    // link in other use skips this round.
                    if (App.CloudHealthMonitor.CurrentHealth != ConnectivityHealth.Connected)
                    {
                        Log.Info("Cloud connectivity insufficient for passive sync.");
                    }
                    else if (App.Ble.IsDisconnected || App.Ble.IsScanning)
                    {
                        Log.Info("Cloud has connectivity, performing passive sync...");
                        await PassiveSyncAllAsync().ConfigureAwait(false);
                        Log.Info("Passive sync cycle completed!");
                    }
                    else
                    {
                        Log.Info("Cloud has connectivity but BLE currently in use, skipping this round of passive sync...");
                    }

                    // The pending operation count is published as "sync:updated" on every tick,
                    // including skipped rounds.
                    var pendingOperations = Client.SyncContext.PendingOperations;
                    App.Respond("sync:updated", new { pendingOperations });
                    Log.Info($"Pending sync operations: {pendingOperations}");
                }, SyncTimingConstants.SyncPeriodMs
                );
            }

            if (!_syncWorker.IsRunning)
            {
                Log.Info($"Starting Sync worker");
                _syncWorker.Run();
            }
        }

        protected async Task CancelSyncWorker()
        {
            // Stops the worker if it is running. Groups and Devices then get a null filter id and
            // a predicate that rejects every entity, so they show nothing until a session or site
            // selection sets new filters.
            if ((_syncWorker != null) && (_syncWorker.IsRunning))
            {
                Log.Info($"Stopping Sync worker");
                await _syncWorker.Stop().ConfigureAwait(false);
            }

            Groups.SetFilter(null, EntityTable => false);
            Devices.SetFilter(null, EntityTable => false);
        }

        #region C.L.S.

        /// <summary>
        /// Adds CLS-prefixed deletion events alongside the unprefixed ones that NLightAirInitTables
        /// wires, so each deletion in these three tables is reported under both names.
        /// </summary>
        public void CLSInitTables(App app)
        {
            var prefix = PrefixByAspect[ApplicationAspect.CLS];

            Groups.EntriesDeleted += ids => app.Respond(prefix + "groups:deleted", ids);
            Devices.EntriesDeleted += ids => app.Respond(prefix + "devices:deleted", ids);
            Sites.EntriesDeleted += ids => app.Respond(prefix + "sites:deleted", ids);
        }

        /// <summary>
        /// Stores CurrentUserId as well, which nLightAirInitUserSessionAsync does not. UserInfo
        /// must be set before the device id request because it supplies the user id.
        /// </summary>
        public async Task CLSInitUserSessionAsync(string userUuid)
        {
            CurrentADUserUuid = userUuid;
            var info = await WebApi.GetUserInfo(userUuid).ConfigureAwait(false);
            UserInfo = info;
            CurrentUserId = UserInfo.UserId;

            var mobileDeviceId = await WebApi.GetUserMobileDeviceId(UserInfo.UserId, App.Version).ConfigureAwait(false);
            CurrentUserMobileDeviceId = mobileDeviceId;
        }

        public async Task CLSStartUserSessionAsync()
        {
            // Stopping the worker first keeps it from syncing while filters change. Assignments
            // are synced for this user before the Sites filter is built from the unexpired ones
            // just synced.
            await CancelSyncWorker().ConfigureAwait(false);

            SiteAssignments.SetFilter($"assignmentsByUser:{CurrentUserId}",
                assignment => assignment.UserId == CurrentUserId);
            await SiteAssignments.SyncAsync(true, true, true).ConfigureAwait(false);

            var sitesAssigned = SiteAssignments
                .Where(assignment => assignment.UserId == CurrentUserId && !assignment.IsExpired)
                .Select(assignment => assignment.SiteCloudId);
            Sites.SetFilter(sitesAssigned);

            // Groups and Devices are limited to product type 2, with a per-user filter id.
            Groups.SetFilter($"clsGroupsByUser:{CurrentUserId}",
                g => g.ProductType == 2);
            Devices.SetFilter($"clsDevicesByUser:{CurrentUserId}",
                d => d.ProductType == 2);

            // A full sync that requires the cloud comes before the passive worker starts.
            await SyncAllAsync((status) => { }, true, true, true).ConfigureAwait(false);

            InitSyncWorker();
        }

        /// <summary>
        /// Clears the local caches of the four shared tables. Unlike nLightAirClearUserSession, it
        /// leaves EdgeDevices untouched.
        /// </summary>
        public void CLSClearUserSession()
        {
            Sites.ClearCache();
            Groups.ClearCache();
            SiteAssignments.ClearCache();
            Devices.ClearCache();
        }

        /// <summary>
        /// Re-authenticates, points Devices at the site, refreshes the Groups and Devices caches,
        /// then syncs without forcing a device refresh.
        /// </summary>
        public async Task CLSSelectSiteAsync(string siteId, Action<string> onStatusChanged)
        {
            onStatusChanged("Authenticating User...");
            var settings = Configuration.CloudSettings;
            await WebApi.Authenticate(settings.ADScopes, settings.ADAuthority, "B2C_1_SignIn", CurrentADUserUuid).ConfigureAwait(false);

            CurrentSiteId = siteId;
            Devices.SiteId = siteId;
            onStatusChanged("Refreshing Cache...");
            await Groups.RefreshCache().ConfigureAwait(false);
            await Devices.RefreshCache().ConfigureAwait(false);

            // A partial sync is chosen when any cached group or device has a nonzero Version. A
            // fresh cache where every Version is 0 gives isPartialSync false.
            var isPartialSync = Groups.Any(g => g.Version != 0) || Devices.Any(d => d.Version != 0);
            await SyncAllAsync(onStatusChanged, true, false, isPartialSync).ConfigureAwait(false);
        }

        #endregion C.L.S.
    }
}
