/*
 * Implements the nLight Air and WRC halves of the models manager: table creation and event wiring,
 * user session start, site and group selection, ID bank allocation, and the push and sync
 * sequences that the shared methods call. Selecting a site authenticates and tops up the site's
 * group ID and network address banks. It then narrows the filters to that site and syncs. Last, it
 * empties the device filter, so devices are loaded per group through nLightAirSelectGroupAsync.
 * Reserving an ID takes the next entry from the current site assignment and writes the assignment
 * back. In mock mode, data from Configuration.Mocks stands in for cloud results at each step.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core.Addresses;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Models
{
    public partial class ModelsManager
    {
        #region nLight Air

        /// <summary>
        /// Called by the constructor in mock mode. It starts with empty site assignments and sites,
        /// which nLightAirStartUserSessionAsync later replaces with the fake sets.
        /// </summary>
        private void nLightAirMocksSetup()
        {
            Configuration.Mocks.Initialize();
            SiteAssignments.Mock(new List<ApplicationTypes.SiteAssignment>());
            Sites.Mock(new List<ApplicationTypes.Site>());
            WebApi = new FakeWebApi();
        }

        /// <summary>
        /// Creates the shared tables with the current Client, which is null in mock mode, and maps
        /// each table's change events to UI messages.
        /// </summary>
        public void NLightAirInitTables(App app)
        {
            Sites = new SitesTable(Client);
            SiteAssignments = new SiteAssignmentsTable(Client);

            // Casts a product type to ApplicationAspect to find the event prefix. A product type
            // with no entry in PrefixByAspect throws KeyNotFoundException.
            Func<int, string> prefixFromProductType = (int productType) => PrefixByAspect[(ApplicationAspect)productType];

            Groups = new EntityTable<EntityTypes.Group, ApplicationTypes.Group>(Client);
            // The first entry's product type picks the prefix for the whole batch.
            Groups.EntriesAddedOrUpdated += (objList) => app.Respond(
                prefixFromProductType(objList.First().ProductType) + "groups:updated", objList);
            // Deletions carry only ids, so they are sent without a prefix.
            Groups.EntriesDeleted += (ids) => app.Respond("groups:deleted", ids);

            Devices = new DevicesTable(Client);
            Devices.EntriesAddedOrUpdated += (objList) => app.Respond(prefixFromProductType(objList.First().ProductType) + "devices:updated",
                objList);
            Devices.EntriesDeleted += ids => app.Respond("devices:deleted", ids);

            Sites.EntriesDeleted += ids => app.Respond("sites:deleted", ids);
            // Sites are serialized together with SiteAssignments before sending.
            Sites.EntriesAddedOrUpdated += (objList) => app.Respond(prefixFromProductType(objList.First().ProductType) + "sites:updated",
                objList.Select(s => s.SerializeForUi(SiteAssignments)));

            // Keeps the Sites filter in step with assignment changes. It also gathers the affected
            // sites by aspect prefix and sends one "sites:updated" message per prefix.
            SiteAssignments.EntriesAddedOrUpdated += (siteAssignments) =>
            {
                Dictionary<string, List<object>> siteListByProductType = new Dictionary<string, List<object>>();

                foreach (var siteAssignment in siteAssignments)
                {
                    // Unexpired assignments add their site to the filter, and expired ones remove
                    // it.
                    if (!(siteAssignment.IsExpired))
                    {
                        Sites.AddToFilter(siteAssignment.SiteCloudId);
                    }
                    else
                    {
                        Sites.RemoveFromFilter(siteAssignment.SiteCloudId);
                    }

                    try
                    {
                        // The catch below skips an assignment when this lookup or the prefix
                        // lookup throws KeyNotFoundException, so one missing site does not stop
                        // the rest.
                        var site = Sites.ById(siteAssignment.SiteCloudId);

                        string prefix = prefixFromProductType(site.ProductType);
                        if (!siteListByProductType.ContainsKey(prefix))
                        {
                            siteListByProductType[prefix] = new List<object>();
                        }
                        siteListByProductType[prefix].Add(site.SerializeForUi(SiteAssignments));
                    }
                    catch (KeyNotFoundException)
                    { }
                }

                foreach (var kv in siteListByProductType)
                {
                    string prefix = kv.Key;
                    List<object> convertedSites = kv.Value;
                    if (convertedSites.Count > 0)
                    {
                        app.Respond(prefix + "sites:updated", convertedSites);
                    }
                }
            };

            EdgeDevices = new EntityTable<EntityTypes.EdgeDevice, ApplicationTypes.EdgeDevice>(Client);
            EdgeDevices.EntriesAddedOrUpdated += (obj) => app.Respond("edgeDevices:updated", obj);
            EdgeDevices.EntriesDeleted += (ids) => app.Respond("edgeDevices:deleted", ids);
        }

        /// <summary>
        /// Loads the user's profile and gets a mobile device id for this app version; that id gates
        /// nLightAirAllocateIdsAsync. CurrentUserId is set later, by StartUserSessionAsync.
        /// </summary>
        public async Task nLightAirInitUserSessionAsync(string userUuid)
        {
            CurrentADUserUuid = userUuid;
            var info = await WebApi.GetUserInfo(userUuid).ConfigureAwait(false);
            UserInfo = info;

            var mobileDeviceId = await WebApi.GetUserMobileDeviceId(UserInfo.UserId, App.Version).ConfigureAwait(false);
            CurrentUserMobileDeviceId = mobileDeviceId;
        }

        public async Task nLightAirStartUserSessionAsync()
        {
            // In mock mode the fake assignments and sites are loaded before the shared session
            // start reads them. UserInfo must already be set by nLightAirInitUserSessionAsync.
            if (_mockOnly)
            {
                var mocks = Configuration.Mocks;
                SiteAssignments.Mock(mocks.FakeSiteAssignments);
                Sites.Mock(mocks.FakeSites);
            }
            await StartUserSessionAsync(UserInfo.UserId).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops the sync worker, which also blanks the Groups and Devices filters. It then syncs
        /// this user's assignments, sets the Sites filter from the unexpired ones and syncs sites.
        /// </summary>
        private async Task StartUserSessionAsync(int userId)
        {
            CurrentUserId = userId;

            await CancelSyncWorker().ConfigureAwait(false);

            var filterId = $"assignmentsByUser:{userId}";
            SiteAssignments.SetFilter(filterId, assignment => assignment.UserId == userId);

            await SiteAssignments.SyncAsync(true, true, true).ConfigureAwait(false);

            // Assignments to site A (valid) and site B (expired) leave only A in the Sites filter.
            var sitesAssigned = SiteAssignments
                .Where(assignment => assignment.UserId == userId && !assignment.IsExpired)
                .Select(assignment => assignment.SiteCloudId);
            Sites.SetFilter(sitesAssigned);

            await Sites.SyncAsync(true, true, true).ConfigureAwait(false);
        }

        public void nLightAirClearUserSession()
        {
            Sites.ClearCache();
            Groups.ClearCache();
            SiteAssignments.ClearCache();
            Devices.ClearCache();
            EdgeDevices.ClearCache();
        }

        /// <summary>
        /// Entry point after the user picks a site. It ends with the site tokens loaded and the
        /// passive sync worker running.
        /// </summary>
        public async Task nLightAirSelectSiteAsync(string siteId, Action<string> onStatusChanged)
        {
            onStatusChanged("Authenticating User...");
            // The simulator path seeds Groups, Devices and EdgeDevices with fake entities for this
            // site and leaves out devices still at the default address. Authentication below still
            // goes through WebApi, which is FakeWebApi in this mode.
            if (_mockOnly)
            {
                var mocks = Configuration.Mocks;

                SimulatorSiteSelected(siteId);

                Groups.Mock(mocks.FakeGroups.Where(g => g.SiteCloudId == siteId));
                Devices.Mock(mocks.FakeDevices.Where(d => d.SiteCloudId == siteId && d.NetworkAddress != NetworkAddress.RedboxDefaultId));
                EdgeDevices.Mock(mocks.FakeEdgeDevices.Where(ed => ed.SiteCloudId == siteId));
            }
            var settings = Configuration.CloudSettings;
            await WebApi.Authenticate(settings.ADScopes, settings.ADAuthority, "B2C_1_SignIn", CurrentADUserUuid).ConfigureAwait(false);

            CurrentSiteId = siteId;
            Devices.SiteId = siteId;

            // Needs CurrentUserMobileDeviceId from session init. Without it the call only logs an
            // error, and site selection carries on.
            await nLightAirAllocateIdsAsync(siteId).ConfigureAwait(false);

            var filterId = $"groupsBySite:{siteId}";
            Groups.SetFilter(filterId, g => g.SiteCloudId == siteId);

            onStatusChanged("Refreshing Cache...");

            await Groups.RefreshCache().ConfigureAwait(false);
            // Partial sync depends only on cached groups having a nonzero Version; unlike
            // CLSSelectSiteAsync, devices are not checked.
            var isPartialSync = Groups.ToList().Any(g => g.Version != 0);

            var edFilter = $"edgeDevices:{siteId}";
            EdgeDevices.SetFilter(edFilter, ed => ed.SiteCloudId == siteId);
            var devFilter = $"devsBySite:{siteId}";
            Devices.SetFilter(devFilter, d => d.SiteCloudId == siteId);

            // refreshDeviceCache false becomes force false for the Devices sync only.
            await SyncAllAsync(onStatusChanged, true, false, isPartialSync).ConfigureAwait(false);

            // After the site sync, Devices is set to reject every entity, so no devices show until
            // a group is picked through nLightAirSelectGroupAsync.
            Devices.SetFilter(null, EntityTable => false);

            var response = await WebApi.GetSiteTokens(siteId).ConfigureAwait(false);
            CurrentSiteTokens = response;
            InitSyncWorker();
        }

        /// <summary>
        /// Narrows Devices to one group and, in cloud mode, reloads the cache. In mock mode the
        /// devices mocked at site selection are simply filtered.
        /// </summary>
        public async Task nLightAirSelectGroupAsync(string groupCloudId)
        {
            var filterId = $"devsByGroup:{groupCloudId}";
            Devices.SetFilter(filterId, d => d.GroupCloudId == groupCloudId);

            if (!_mockOnly)
            {
                await Devices.RefreshCache().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tops up the current site's ID banks to at least 50 group ids and 200 network addresses,
        /// with up to three request-and-resync rounds each. Shortfalls and exhausted banks are
        /// collected and logged, and exhaustion is also reported to the UI; neither is thrown to
        /// the caller. Nothing runs when no mobile device id is set.
        /// </summary>
        public async Task nLightAirAllocateIdsAsync(string siteId)
        {
            if (CurrentUserMobileDeviceId != Guid.Empty)
            {
                List<string> errors = new List<string>();
                var siteAssignment = SiteAssignments.FirstOrDefault(sa => sa.SiteCloudId == siteId && !(sa.IsExpired));
                if (siteAssignment != null)
                {
                    try
                    {
                        int attempts = 1;
                        // Trace: a bank of 20 group ids triggers a request, a resync and a re-read
                        // of the assignment. If it is still below 50 after attempt 3, attempts is
                        // 4 and the message reports 3 tries. A bank already at 50 skips the loop
                        // and records no error.
                        while (siteAssignment.GroupIdBank.Count() < 50 && attempts <= 3)
                        {
                            Log.Info($"Allocating new group IDs (attempt {attempts})");
                            await WebApi.RequestMoreGroupIds(siteId, CurrentUserMobileDeviceId).ConfigureAwait(false);

                            // Without cloud, SiteAssignments is reloaded from the fake assignments
                            // before each resync.
                            if (!Configuration.UseCloud)
                            {
                                SiteAssignments.Mock(Configuration.Mocks.FakeSiteAssignments);
                            }

                            await SiteAssignments.SyncAsync(true, true, true).ConfigureAwait(false);
                            // Re-read after each sync so the loop tests the latest assignment for
                            // the site.
                            siteAssignment = SiteAssignments.Single(sa => sa.SiteCloudId == siteId);
                            attempts++;
                        }

                        if (siteAssignment.GroupIdBank.Count() < 50)
                        {
                            errors.Add($"Failed to allocate new group IDs after {attempts - 1} tries");
                        }
                    }
                    catch (IndexOutOfRangeException exceptionAssignedOutOfGroupIds)
                    {
                        // An IndexOutOfRangeException from this block is treated as an exhausted
                        // group ID bank. It is tracked with the site id, shown to the user and
                        // recorded in errors.
                        AppAnalytics.TrackException(exceptionAssignedOutOfGroupIds, "Group ID bank is exhausted", additionalProperties: new Dictionary<string, string>() { { "siteKey", siteId } });
                        this.App.RespondWithError(AppResources.BankGroupNoneLeft);
                        errors.Add(exceptionAssignedOutOfGroupIds.ToString());
                    }

                    try
                    {
                        // The network address top-up runs even when the group ID step failed, with
                        // the same three-attempt pattern and a threshold of 200.
                        int attempts = 1;
                        while (siteAssignment.NetworkAddressBank.Count() < 200 && attempts <= 3)
                        {
                            Log.Info($"Allocating new device IDs (attempt {attempts})");
                            await WebApi.RequestMoreNetworkAddresses(siteId, CurrentUserMobileDeviceId).ConfigureAwait(false);

                            if (!Configuration.UseCloud)
                            {
                                SiteAssignments.Mock(Configuration.Mocks.FakeSiteAssignments);
                            }

                            await SiteAssignments.SyncAsync(true, true, true).ConfigureAwait(false);
                            siteAssignment = SiteAssignments.Single(sa => sa.SiteCloudId == siteId);
                            attempts++;
                        }

                        if (siteAssignment.NetworkAddressBank.Count() < 200)
                        {
                            errors.Add(
                                $"Failed to allocate new device IDs after {attempts - 1} tries");
                        }
                    }
                    catch (IndexOutOfRangeException exceptionAssignedOutOfDeviceIds)
                    {
                        AppAnalytics.TrackException(exceptionAssignedOutOfDeviceIds, "Device ID bank is exhausted", additionalProperties: new Dictionary<string, string>() { { "siteKey", siteId } });
                        this.App.RespondWithError(AppResources.BankDeviceNoneLeft);
                        errors.Add(exceptionAssignedOutOfDeviceIds.ToString());
                    }
                }
                else
                {
                    // No unexpired assignment exists for the site, so no IDs are requested.
                    AppAnalytics.TrackError("Missing valid assignment", $"Site assignment for site {siteId} missing or expired", additionalProperties: new Dictionary<string, string>() { { "siteKey", siteId } });
                    errors.Add("Null assignement");
                }

                if (errors.Count == 0)
                {
                    Log.Info($"ID banks full and updated!");
                }
                else
                {
                    Log.Error($"Unable to request ID banks due to limit reached: " + string.Join(Environment.NewLine, errors));
                }
            }
            else
            {
                Log.Error($"Unable to request ID banks due to unset User Mobile Device ID");
            }
        }

        /// <summary>
        /// Finds the unexpired assignment for CurrentSiteId and throws IndexOutOfRangeException
        /// when there is none. The reserve methods therefore fail before touching any bank.
        /// </summary>
        private ApplicationTypes.SiteAssignment CurrentSiteAssignment()
        {
            var currentSiteAssignment = SiteAssignments
                .FirstOrDefault(a => a.SiteCloudId == CurrentSiteId && !a.IsExpired);

            if (currentSiteAssignment == null)
            {
                throw new IndexOutOfRangeException("No valid site assignement");
            }

            return currentSiteAssignment;
        }

        public async Task<GroupId> nLightAirReserveGroupId(bool andSync = true)
        {
            var currentSiteAssignment = CurrentSiteAssignment();
            // The assignment is changed in memory first, and the update below persists it; andSync
            // is passed straight through.
            var reservedId = currentSiteAssignment.GetNextGroupId();
            await SiteAssignments.UpdateAsync(currentSiteAssignment, andSync).ConfigureAwait(false);
            return reservedId;
        }

        public async Task<NetworkAddress> nLightAirReserveNetworkAddress(bool andSync = true)
        {
            var currentSiteAssignment = CurrentSiteAssignment();
            var reservedId = currentSiteAssignment.GetNextNetworkAddress();
            await SiteAssignments.UpdateAsync(currentSiteAssignment, andSync).ConfigureAwait(false);
            return reservedId;
        }

        /// <summary>
        /// Registers the nLight Air tables on the store; InitAsync calls it before the sync context
        /// is initialized.
        /// </summary>
        private void NLightAirInitAsync(MobileServiceSQLiteStore store)
        {
            SiteAssignments.DefineTable(store);
            Sites.DefineTable(store);
            Groups.DefineTable(store);
            Devices.DefineTable(store);
            EdgeDevices.DefineTable(store);
        }

        private async Task nLightAirPushAllAsync()
        {
            // Pushes local changes table by table, each awaited before the next starts.
            await Sites.PushAsync().ConfigureAwait(false);
            await Groups.PushAsync().ConfigureAwait(false);
            await SiteAssignments.PushAsync().ConfigureAwait(false);
            await Devices.PushAsync().ConfigureAwait(false);
            await EdgeDevices.PushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Syncs in this order: assignments and sites, then groups, then devices and edge devices.
        /// Every table is forced except Devices, whose force flag follows refreshDeviceCache. The
        /// status callback gets one message before each stage.
        /// </summary>
        private async Task nLightAirSyncAllAsync(Action<string> onStatusChanged, bool requireCloud = false,
            bool refreshDeviceCache = true, bool partialSync = true)
        {
            onStatusChanged("Syncing site...");
            await SiteAssignments.SyncAsync(requireCloud: requireCloud, force: true, partialSync: partialSync)
                .ConfigureAwait(false);
            await Sites.SyncAsync(requireCloud: requireCloud, force: true, partialSync: partialSync).ConfigureAwait(false);

            onStatusChanged("Syncing groups...");
            await Groups.SyncAsync(requireCloud: requireCloud, force: true, partialSync: partialSync).ConfigureAwait(false);

            onStatusChanged("Syncing devices...");
            await Devices.SyncAsync(requireCloud: requireCloud, force: refreshDeviceCache, partialSync: partialSync)
                .ConfigureAwait(false);
            await EdgeDevices.SyncAsync(requireCloud: requireCloud, force: true, partialSync: partialSync)
                .ConfigureAwait(false);
        }

        #endregion nLight Air

        #region WRC

        /// <summary>
        /// WRC tables send fixed "wrc."-prefixed names rather than looking up the prefix by product
        /// type.
        /// </summary>
        private void WrcInitTables(App app)
        {
            WrcGroups = new EntityTable<EntityTypes.WrcGroup, ApplicationTypes.WrcGroup>(Client);
            WrcGroups.EntriesAddedOrUpdated += (obj) => app.Respond("wrc.groups:updated",
                obj);
            WrcGroups.EntriesDeleted += (ids) => app.Respond("wrc.groups:deleted", ids);

            WrcDevices = new EntityTable<EntityTypes.WrcDevice, ApplicationTypes.WrcDevice>(Client);
            WrcDevices.EntriesAddedOrUpdated += (obj) => app.Respond("wrc.devices:updated",
                obj);
            WrcDevices.EntriesDeleted += ids => app.Respond("wrc.devices:deleted", ids);
        }

        private void WrcInitAsync(MobileServiceSQLiteStore store)
        {
            WrcGroups.DefineTable(store);
            WrcDevices.DefineTable(store);
        }

        private void WrcInitExcludedTablesFromSync()
        {
            // Runs after InitAsync creates the conflict handler; both WRC entity types are passed
            // to its Exclude method along with the client.
            ConflictHandler?.Exclude<EntityTypes.WrcGroup>(Client);
            ConflictHandler?.Exclude<EntityTypes.WrcDevice>(Client);
        }

        public async Task WRCSelectGroupAsync(string groupCloudId)
        {
            var filterId = $"devsByGroup:{groupCloudId}";
            // Uses the same "devsByGroup:" filter id format as nLightAirSelectGroupAsync but
            // applies it to the WrcDevices table.
            WrcDevices.SetFilter(filterId, d => d.GroupCloudId == groupCloudId);

            if (!_mockOnly)
            {
                await WrcDevices.RefreshCache().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Asks the named group's unicast pool for quantity addresses and saves the group without
        /// syncing when any come back. An unknown group id or an empty result leaves the group
        /// unsaved and returns an empty list.
        /// </summary>
        public async Task<List<UnicastAddress>> GetUnicastAddresses(string groupCloudId, int quantity)
        {
            List<UnicastAddress> addressList = new List<UnicastAddress>();
            var group = WrcGroups.FirstOrDefault(ap => ap.CloudId == groupCloudId);
            if (group != null)
            {
                addressList = group.UnicastPool.GetAddresses(quantity);

                if (addressList.Any())
                {
                    await WrcGroups.UpdateAsync(group, false).ConfigureAwait(false);
                }
            }
            return addressList;
        }

        public int GetLargestAddressRange(string groupCloudId)
        {
            // -1 marks a group id with no WRC group, which keeps an unknown group apart from a
            // range size of 0.
            int largestAddress = -1;
            var group = WrcGroups.FirstOrDefault(ap => ap.CloudId == groupCloudId);
            if (group != null)
            {
                largestAddress = group.UnicastPool.LargestRangeSize;
            }

            return largestAddress;
        }

        #endregion WRC
    }
}
