/*
 * Handles the UI's site requests: asking the web API for more network addresses and group IDs,
 * creating, updating and listing sites, starting commissioning of a site, and recovering the
 * devices of a group through a BLE access point. Results reach the UI as named events through
 * Respond and RespondWithError. Calls that change cloud data are followed by SyncAsync on
 * SiteAssignments and/or Sites, and mock data is loaded first when cloud use is off. Group
 * recovery connects to the group coordinator and reads its RF settings and group table, then
 * builds a DecommissioningSuccessTable and factory-resets the line-powered devices. It then waits
 * for each battery device to wake and resets it, and resets the coordinator only if every other
 * device succeeded.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using Microsoft.WindowsAzure.MobileServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    /// <summary>
    /// Works through the Models, Ble, App and Respond members inherited from BaseController, so
    /// every method acts on the app's shared current site, user and BLE state rather than on fields
    /// of its own.
    /// </summary>
    public class SitesController : BaseController
    {
        /// <summary>
        /// One logger shared by all controller instances.
        /// </summary>
        static readonly ILog Log = LogProvider.For<SitesController>();

        public SitesController(App app)
            : base(app)
        {
        }

        /// <summary>
        /// Asks the web API for another batch of network addresses for the current site, then
        /// re-syncs so the UI model reflects the new bank.
        /// </summary>
        public async Task RequestNetworkAddresses()
        {
            // Track event request for more network addresses.
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "siteKey", Models.CurrentSiteId } },
                "RequestNetworkAddresses");

            // Single throws unless exactly one assignment matches the current site; a bank already
            // holding 200 or more addresses ends the call here with no sync and no web request.
            if (Models.SiteAssignments.Single(sa => sa.SiteCloudId == Models.CurrentSiteId).NetworkAddressBank.Count() >= 200)
            {
                App.RespondWithError(AppResources.MaxDeviceIdReached);
                return;
            }

            // Syncs before the request, so local assignment data matches the server when more
            // addresses are asked for.
            await Models.SiteAssignments.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);

            // Request network addresses
            try
            {
                // Only an IndexOutOfRangeException from this call is read as the site's address
                // bank being empty; any other exception leaves the method and skips the syncs
                // below.
                await Models.WebApi.RequestMoreNetworkAddresses(Models.CurrentSiteId, Models.CurrentUserMobileDeviceId).ConfigureAwait(false);
            }
            catch (IndexOutOfRangeException ex)
            {
                // Track event if the request for device IDs fails.
                AppAnalytics.TrackException(ex, "Device ID bank exhausted",
                    new Dictionary<string, string> { { "siteKey", Models.CurrentSiteId } });
                // After the error is reported, execution falls through, so the mock and sync steps
                // below still run.
                RespondWithError(AppResources.BankDeviceNoneLeft);
                Log.Error(ex.ToString());
            }

            if (!Configuration.UseCloud)
            {
                // With cloud use off, the configured fake assignments replace the synced data
                // before the next sync.
                Models.SiteAssignments.Mock(Configuration.Mocks.FakeSiteAssignments);
            }

            // Syncs assignments, then sites, then assignments again, so the final assignment data
            // is fetched after the site sync.
            await Models.SiteAssignments.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);

            await Models.Sites.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);

            await Models.SiteAssignments.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow as RequestNetworkAddresses but for group IDs, with a cap of 50 and only one
        /// sync afterwards.
        /// </summary>
        public async Task RequestGroupIds()
        {
            // Track event to request group IDs.
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "siteKey", Models.CurrentSiteId } },
                "RequestGroupIds");

            // Single throws unless exactly one assignment matches the current site; 50 or more
            // group IDs stops here with an error.
            if (Models.SiteAssignments.Single(sa => sa.SiteCloudId == Models.CurrentSiteId).GroupIdBank.Count() >= 50)
            {
                App.RespondWithError(AppResources.MaxGroupIdReached);
                return;
            }

            await Models.SiteAssignments.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);

            // Request group IDs
            try
            {
                // An IndexOutOfRangeException here means the group ID bank has none left; other
                // exceptions propagate and skip the final sync.
                await Models.WebApi.RequestMoreGroupIds(Models.CurrentSiteId, Models.CurrentUserMobileDeviceId).ConfigureAwait(false);
            }
            catch (IndexOutOfRangeException ex)
            {
                // Track event if the request for Group IDs fails.
                AppAnalytics.TrackException(ex, "Group ID bank exhausted",
                    new Dictionary<string, string> { { "siteKey", Models.CurrentSiteId } });
                RespondWithError(AppResources.BankGroupNoneLeft);
                Log.Error(ex.ToString());
            }

            if (!Configuration.UseCloud)
            {
                Models.SiteAssignments.Mock(Configuration.Mocks.FakeSiteAssignments);
            }

            await Models.SiteAssignments.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a site in the cloud for the current user, then syncs assignments and sites so
        /// the new site appears locally.
        /// </summary>
        public async Task Create(Site site)
        {
            // Track event after a site is created.
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "siteName", site.Name } },
                "Create");
            // Overwrites the caller's product type on the passed object before it is sent, so any
            // value set by the caller is ignored.
            site.ProductType = Product.nLightAir;
            await Models.WebApi.CreateSite(Models.CurrentUserId, site).ConfigureAwait(false);

            if (!Configuration.UseCloud)
            {
                //mocking just for testing
                Models.SiteAssignments.Mock(Configuration.Mocks.FakeSiteAssignments);
                // Test mode loads both fake assignments and fake sites, unlike the request
                // methods, which mock assignments only.
                Models.Sites.Mock(Configuration.Mocks.FakeSites);
            }

            await Models.SiteAssignments.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);

            await Models.Sites.SyncAsync(pushTokenRequests: true, purgeOutdatedEvents: true, ignoreInvalidSites: true)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Copies only the name, company and address fields of the incoming site onto the stored
        /// site with the same CloudId; other fields on the incoming object are not applied.
        /// </summary>
        public async Task Update(Site site)
        {
            // Track event when a site is updated.
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "siteKey", site.CloudId } },
                "Update");

            var localSite = Models.Sites.SingleOrDefault(s => s.CloudId == site.CloudId);
            localSite.Name = site.Name;
            localSite.Company = site.Company;
            localSite.Address = site.Address;
            localSite.City = site.City;
            localSite.State = site.State;
            localSite.Country = site.Country;
            localSite.ZipCode = site.ZipCode;

            // Persists the local object, not the incoming one, so the stored site keeps all fields
            // not copied above.
            await Models.Sites.UpdateAsync(localSite).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends every site, serialized together with the assignment data, to the UI as one
        /// "sites:updated" event.
        /// </summary>
        public void Get()
        {
            var sites = new List<object>();

            foreach (var site in Models.Sites)
            {
                sites.Add(site.SerializeForUi(Models.SiteAssignments));
            }

            // With no sites, nothing is sent at all rather than an empty list.
            if (sites.Count > 0)
            {
                Respond("sites:updated", sites);
            }
        }

        /// <summary>
        /// Selects the site, hands its tokens to the BLE layer, restarts firmware-status watchdogs
        /// for groups still mid-update, starts the firmware download for the site's channel and
        /// finally tells the UI commissioning has started.
        /// </summary>
        public async Task StartCommissioning(string siteKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "siteKey", siteKey } },
                "StartCommissioning");

            try
            {
                await Models.nLightAirSelectSiteAsync(siteKey, status =>
                {
                    // Each progress status from the site selection is forwarded to the UI as it
                    // arrives.
                    Respond("loading:statusUpdated", new { status });
                }).ConfigureAwait(false);
            }
            catch (MobileServiceInvalidOperationException exception)
            {
                // Both failure kinds are handled the same way: tracked, reported as
                // "site:loadFailed", and the method returns before any BLE or firmware setup.
                AppAnalytics.TrackException(exception, "Site loading failed",
                    new Dictionary<string, string> { { "siteKey", siteKey } });
                Respond("site:loadFailed", new { siteKey });
                return;
            }
            catch (HttpRequestException exception)
            {
                AppAnalytics.TrackException(exception, "Site loading failed",
                    new Dictionary<string, string> { { "siteKey", siteKey } });
                Respond("site:loadFailed", new { siteKey });
                return;
            }

            // Missing tokens after a successful selection are reported twice to the UI and then
            // thrown, so the caller also sees the failure.
            if (Models.CurrentSiteTokens == null)
            {
                RespondWithError(AppResources.CouldNotAcquireLoginTokens);
                Respond("site:loadFailed", new { siteKey });
                throw new InvalidOperationException(AppResources.TokensNotProperlyAcquired);
            }

            // Tokens are handed to the BLE layer before the watchdog setup below.
            Ble.SiteTokens = Models.CurrentSiteTokens;

            // Groups of this site whose firmware update is NotStarted, Failure or Timeout; groups
            // in any other state get no watchdog.
            var groupsInFirmwareUpdate = Models.Groups
                .Where(g => g.SiteCloudId == siteKey &&
                            (g.FirmwareUpdateState == FirmwareUpdateVerificationState.NotStarted
                             || g.FirmwareUpdateState == FirmwareUpdateVerificationState.Failure
                             || g.FirmwareUpdateState == FirmwareUpdateVerificationState.Timeout)).ToList();

            // Cloud IDs of this site's groups flagged for an extended OTA watchdog, passed on so
            // their watchdogs can be treated differently.
            var groupsWithExtendedWatchdog = Models.Groups
                .Where(g => g.SiteCloudId == siteKey &&
                            g.Flags.HasFlag(GroupFlags.RequiresExtendedOtaWatchdog))
                .Select(g => g.CloudId)
                .ToList();

            // Need to catch if there are duplicate clone NAs, which can start watchdogs early
            var gmAddresses = new Dictionary<NetworkAddress, string>();
            // Subset of the clone addresses whose group timed out; these are passed separately to
            // the watchdog setup.
            var gmAddressesSkipTimer = new List<NetworkAddress>();
            foreach (var group in groupsInFirmwareUpdate)
            {
                // When two groups share a clone device address, the first one keeps the watchdog
                // and each later one is reset to a stable firmware state and saved; e.g. groups A
                // and B both on address X give X→A, and B is unlocked.
                if (gmAddresses.ContainsKey(group.LastFirmwareCloneDevice))
                {
                    NetworkAddress deviceAddress = group.LastFirmwareCloneDevice;
                    AppAnalytics.TrackError("Group Clone device conflict",
                            $"GM address {deviceAddress}", new Dictionary<string, string> { { "groupKey", group.CloudId } });
                    Log.Debug($"Group Clone GM {deviceAddress} conflict! Unlocking group {group.CloudId}");

                    group.SetFirmwareUpdateStatusStable();
                    await Models.Groups.UpdateAsync(group, false).ConfigureAwait(false);
                }
                else
                {
                    gmAddresses.Add(group.LastFirmwareCloneDevice, group.CloudId);
                    if (group.FirmwareUpdateState == FirmwareUpdateVerificationState.Timeout)
                    {
                        gmAddressesSkipTimer.Add(group.LastFirmwareCloneDevice);
                    }
                }
            }

            // The watchdog is only initialised when at least one group remains after the duplicate
            // check.
            if (gmAddresses.Count > 0)
            {
                Ble.FwStatusWatchdogInit(gmAddresses, gmAddressesSkipTimer, groupsWithExtendedWatchdog);
            }

            // this will start downloading the firmware files that are available in the cloud
            // for the site that we are about to start commissioning
            var channel = Models.SitesChannel.ContainsKey(siteKey)
                ? Models.SitesChannel[siteKey]
                : Models.DefaultChannel;

            // The firmware channel is the site's own entry in SitesChannel if present, else
            // DefaultChannel; each time the repository reports downloaded models they are
            // forwarded to the UI.
            Models.FirmwareRepository.SetActiveFirmwareData(siteKey, channel,
                models => Respond("firmware:downloaded", models));

            Respond("site:commissioningStarted", siteKey);
        }

        /// <summary>
        /// Factory-resets every device of the group reachable through the given access point, with
        /// the access point expected to be the group coordinator, and reports the overall outcome
        /// to the UI.
        /// </summary>
        public async Task RecoverGroupDevice(Guid accessPointId)
        {
            AppAnalytics.TrackEvent(null, "RecoverGroupDevice");
            // Without a scan response for the ID, the method cancels any curtsy on a client for
            // that ID, frees the access points and stops before connecting.
            var selectedAp = Models.ScanResponses.FirstOrDefault(dev => dev.Id == accessPointId);
            if (selectedAp == null)
            {
                RespondWithError("No scan response found for the selected device.");
                var client = await Ble.GetRedboxBleClientAsync(accessPointId).ConfigureAwait(false);
                client?.CancelCurtsy();
                RespondAccessPointsFree();
                return;
            }

            var regionClient = await Ble.GetRedboxBleClientAsync(accessPointId).ConfigureAwait(false);
            // The null-conditional skips the cancel when no client exists for the ID.
            regionClient?.CancelCurtsy();

            GroupTable groupTable = null;
            RfSettingsPayload rfSettings = null;
            DecommissioningSuccessTable resultTable = null;
            // Stays 0 unless the device reports the capability, which sends the group table read
            // down the legacy path.
            var expectedSwitchApiVersion = 0;

            // Every early return inside this callback leaves resultTable null; the code after the
            // connection then only frees the access points, so the error already sent is the only
            // report.
            await Ble.WithConnectionTo(accessPointId, async client =>
            {
                try
                {
                    rfSettings = await client.ReadRfSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                    var capability = (await client.ReadCapabilitiesAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false))
                        .GetValue(CapabilityType.SwitchApiVersion);
                    // A device without the capability keeps version 0.
                    if (capability != null)
                    {
                        expectedSwitchApiVersion = capability.GetValueInt32();
                    }
                }
                catch (NoPacketResponseReceivedException ex)
                {
                    AppAnalytics.TrackException(ex, "Failed to read device data");
                    RespondWithError(AppResources.DeviceReadRfSettingsFailed);
                    return;
                }

                try
                {
                    // Version 2 and above use the current table format; 0 and 1 read the legacy
                    // table and rebuild it as rows of address plus battery flag.
                    if (expectedSwitchApiVersion > 1)
                    {
                        groupTable = await client.ReadGroupTable().ConfigureAwait(false);
                    }
                    else
                    {
                        var legacyGroupTable = await client.ReadLegacyGroupTable().ConfigureAwait(false);

                        var deviceNetworkAddresses = legacyGroupTable.NetworkAddresses();
                        var devices = new List<GroupTableDeviceRow>();
                        foreach (var naddr in deviceNetworkAddresses)
                        {
                            devices.Add(GroupTableDeviceRow.FromValues(naddr, legacyGroupTable.IsBatteryOperated(naddr)));
                        }

                        groupTable = new GroupTable(devices);
                    }
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Failed to read group table");
                    RespondWithError(AppResources.DeviceReadGroupTableFailed);
                    return;
                }

                // Both values are only set when both reads succeed, so this catches any path where
                // they were left null.
                if (groupTable == null || rfSettings == null)
                {
                    return;
                }

                // we are sure that the group table should have at least one device with the access point
                // it is being used to recover which we are getting point of the connected device
                // so the group table will always have at least one device on it
                var deviceNaddrs = groupTable.NetworkAddresses().ToList();
                // An empty table is reported as a group with no devices, and nothing is reset.
                if (deviceNaddrs.Count == 0)
                {
                    RespondWithError(AppResources.GroupNoDevice);
                    return;
                }

                // the devices sometimes report the lowest na in the cluster table as
                // the lowest "line-power based" na of all the others devices (including battery operated)
                // this might not indicate the actual gm... but if the gm passed still passed
                // the !any filter above should not hit
                if (rfSettings.NetworkAddress != deviceNaddrs.First())
                {
                    // The connected device must hold the first address in the table, which the
                    // recovery treats as the group coordinator; otherwise nothing is reset.
                    RespondWithError(AppResources.WrongConnectedDevice);
                    return;
                }

                // The first table address becomes the coordinator in the success table.
                resultTable = BuildDecommissioningTable(groupTable);

                // Line-powered devices other than the coordinator are reset over this same
                // connection while it is open.
                await DecommissionLinePoweredDevices(client, resultTable).ConfigureAwait(false);
                // Maintenance mode is sent only for switch API version 0 or 1; devices at version
                // 2 or above still go through battery decommissioning below, just without this
                // step.
                if (resultTable.BatteryDevices.Count() > 0 && expectedSwitchApiVersion < 2)
                {
                    await AttemptBatteryDeviceMaintenanceMode(client, resultTable).ConfigureAwait(false);
                }
            }, taskCancelled => TaskTools.NoOp()).ConfigureAwait(false);

            // resultTable is non-null only when the connection callback got as far as building the
            // table.
            if (resultTable != null)
            {
                if (resultTable.BatteryDevices.Count() > 0)
                {
                    // Each battery device is reset once it wakes; a success marks it in the table,
                    // and a connection failure only logs so the loop keeps waiting for the rest.
                    await DecommissionBatteryDevices(rfSettings.GroupId, resultTable.BatteryDevices.ToList(),
                        async (device, client) =>
                        {
                            await client.RestoreFactorySettingsAsync().ConfigureAwait(false);
                            resultTable.MarkSuccessful(device.NetworkAddress);
                        }, (device, taskCanceled) =>
                        {
                            // Returns a finished task, so a failed switch connection does not
                            // throw out of DecommissionBatteryDevices.
                            Log.Error($"{DateTime.Now} Error decommissioning switch.");
                            return TaskTools.NoOp();
                        }).ConfigureAwait(false);
                }

                // force the decommission of required devices given the previous step did not
                // fail for any battery operated device (just the group coordinator)
                if (resultTable.CompletedAllButGroupCoordinator)
                {
                    // The coordinator is reset only when every other device is marked successful,
                    // over a new connection to the same access point.
                    if (await RecoverGM(accessPointId).ConfigureAwait(false))
                    {
                        resultTable.MarkSuccessful(resultTable.GroupCoordinatorAddress);
                    }
                }
            }

            // Access points are freed before the outcome is reported, on every path past the
            // scan-response check.
            RespondAccessPointsFree();
            // Outcomes: a null table sends nothing more, FailedAllButGroupCoordinator sends
            // "deviceRecovery:failedAllButGm", any other partial result sends the failed-device
            // report, and a full success sends the success message.
            if (resultTable == null || !resultTable.CompletedAll)
            {
                if (resultTable != null && resultTable.FailedAllButGroupCoordinator)
                {
                    // this would be the case if any of the battery operated devices
                    // attempted to be unpaired but failed for any reason (this could
                    // be caused by a mojo failure not really considered for nlight air
                    // given there is no site to "buy"... meaning the failures will
                    // be caused by actually failing to unsubscribe the sleepies or while
                    // waking up the sleepies for the process...

                    // given we are basically skipping the "decommissioning"
                    //  steps for the battery operated devices a decommission of the
                    //  group coordinator would prevent a recreation of the same 
                    //  mesh network (the alter would just crash... given the the sensornet
                    //  will find a gm and a matching returning devices)

                    // NOTE there could have been also successful decommissioning of
                    //  some of the switches but a few failed (if any succeeded the gm was
                    //  still not resetted)

                    Respond("deviceRecovery:failedAllButGm", new { accessPointId });
                }
                else if (resultTable != null)
                {
                    // Lists the devices left unmarked in the success table.
                    RespondWithError(resultTable.GetFailedReport());
                }
            }
            else
            {
                // The success message is delivered through the same RespondWithError channel as
                // the failures.
                RespondWithError(AppResources.DecommissionSucceeded);
            }
        }

        /// <summary>
        /// Resets the device at the access point directly, with no group table checks and no
        /// handling of other devices, then frees the access points.
        /// </summary>
        public async Task RecoverGroupDeviceOverride(Guid accessPointId)
        {
            AppAnalytics.TrackEvent(null, "RecoverGroupDeviceOverride");
            if (await RecoverGM(accessPointId).ConfigureAwait(false))
            {
                RespondWithError(AppResources.DecommissionSucceeded);
            }
            else
            {
                RespondWithError(AppResources.DecommissionFailed);
            }

            RespondAccessPointsFree();
        }

        /// <summary>
        /// Factory-resets whatever device the access point connects to; returns false if the reset
        /// throws or if the connection callback never runs.
        /// </summary>
        private async Task<bool> RecoverGM(Guid accessPointId)
        {
            var succeeded = false;

            await Ble.WithConnectionTo(accessPointId, async client =>
            {
                try
                {
                    await client.RestoreFactorySettingsAsync().ConfigureAwait(false);
                    // Set only after the reset call returns; any exception is logged and leaves
                    // the result false.
                    succeeded = true;
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Failed to reset GM");
                    Log.Error($"Couldn't decommission group coordinator: {ex}");
                }
            }, taskCancelled => TaskTools.NoOp()).ConfigureAwait(false);
            return succeeded;
        }

        /// <summary>
        /// Builds initial decommissioning table based on provided deviceData.
        /// </summary>
        /// <param name="table">Provided group table from commissioned nlight air device.</param>
        /// <returns>The initial decommissioning table.</returns>
        private DecommissioningSuccessTable BuildDecommissioningTable(GroupTable table)
        {
            // Battery devices get no flags and line-powered ones get Presence; the first address
            // also gets Coordinator, e.g. [10, 25 battery, 31] gives 10 Presence|Coordinator, 25
            // None, 31 Presence. The table must not be empty, which RecoverGroupDevice checks
            // before calling.
            var devicesFromTable = table.NetworkAddresses().ToList();
            var deviceList = new List<Device>();
            foreach (var naddr in devicesFromTable)
            {
                var device = new Device();
                if (table.IsBatteryOperated(naddr))
                {
                    device.ScanResponseFlags = RedboxDeviceFlags.None;
                }
                else
                {
                    device.ScanResponseFlags = RedboxDeviceFlags.Presence;
                }

                // Compared on each pass against the first address of the list taken above.
                if (naddr == devicesFromTable.First())
                {
                    device.ScanResponseFlags |= RedboxDeviceFlags.Coordinator;
                }

                device.NetworkAddress = naddr;
                device.IsCommissioned = true;
                deviceList.Add(device);
            }

            // The coordinator address comes from the first device row, which is expected to match
            // the first address flagged above.
            return new DecommissioningSuccessTable(deviceList.ToList(),
                table.GetDevices().FirstOrDefault().NetworkAddress);
        }

        /// <summary>
        /// Sends a maintenance mode packet to each battery device through the connected
        /// coordinator. A device that does not answer is tracked and skipped, and the success table
        /// is never marked here.
        /// </summary>
        private async Task AttemptBatteryDeviceMaintenanceMode(
            RedboxBleClient client, DecommissioningSuccessTable successTable)
        {
            // At this point it is expected for the client to be connected to the group coordinator
            // let's send the maintenance mode packet before decommissioning (for switch api version 1 and below)
            Log.Debug("Maintenance Mode is required");
            foreach (var sleepySwitch in successTable.BatteryDevices)
            {
                Log.Info($"{DateTime.Now} Start: Send Maintenance Mode");
                try
                {
                    // The battery device is addressed by its device ID over the coordinator's
                    // connection.
                    await client.EnterMaintenanceMode(sleepySwitch.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                    Log.Info($"{DateTime.Now} End: Send Maintenance Mode");
                }
                catch (NoPacketResponseReceivedException ex)
                {
                    AppAnalytics.TrackException(ex, "Failed to send Maintenance Mode",
                        new Dictionary<string, string> { { "deviceId", sleepySwitch.CloudId } });
                    Log.Info($"{DateTime.Now} End: Send Maintenance Mode unsuccessful");
                }
            }
        }

        /// <summary>
        /// Decommissions all line powered devices other than the group coordinator and updates the provided success table.
        /// Devices that fail to decommission are logged and left unmarked.
        /// </summary>
        private async Task DecommissionLinePoweredDevices(RedboxBleClient client, DecommissioningSuccessTable successTable)
        {
            // Nothing to reset when the table holds no line-powered devices.
            if (successTable.LinePoweredDevices.Count() == 0)
            {
                return;
            }

            // loop through all line powered devices except the group coordinator
            // each loop the client points to a device
            foreach (var device in successTable.NonCoordinatorLinePoweredDevices)
            {
                var naddr = device.NetworkAddress;
                try
                {
                    // Resets the addressed device over the existing connection; any failure is
                    // tracked and logged, and the loop moves on to the next device with this one
                    // left unmarked.
                    await client.RestoreFactorySettingsAsync(naddr.ToDeviceId()).ConfigureAwait(false);
                    successTable.MarkSuccessful(naddr);
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Failed to reset device",
                        new Dictionary<string, string> { { "deviceId", device.CloudId } });
                    Log.Error($"Couldn't decommission device: {ex}");
                }
            }
        }

        /// <summary>
        /// Repeats until every device is handled: waits for any remaining battery device to wake,
        /// connects to it and runs delegatedTask. A device leaves the list only when that task
        /// completes, and a user cancel calls onFailure for every remaining device and stops.
        /// </summary>
        private async Task DecommissionBatteryDevices(GroupId groupId, List<Device> devices,
            Func<Device, RedboxBleClient, Task> delegatedTask, Func<Device, bool, Task> onFailure = null)
        {
            var remainingDevices = new List<Device>(devices);
            while (remainingDevices.Count > 0)
            {
                var naddrs = remainingDevices.Select(d => d.NetworkAddress);
                // Each round gets a new token source and a new cancellation ID, so the UI always
                // cancels the wait currently pending.
                var tokenSource = new CancellationTokenSource();
                var waitAny = Ble.WaitForAnyBatteryDevice(groupId, naddrs, tokenSource.Token);

                var cancellationId = App.RegisterCancellableTask(waitAny, tokenSource);
                Log.Debug($"Pending {remainingDevices.Count} battery devices to be decommissioned.");
                // Tells the UI how many devices still need to be woken, plus the ID it can use to
                // cancel the wait.
                Respond("device:needGroupRecoveryWakeUp", new { count = remainingDevices.Count, cancellationId });

                try
                {
                    var device = await waitAny.ConfigureAwait(false);
                    // A null or unmatched wake result does nothing, and the loop simply waits
                    // again for the same remaining devices.
                    if (device != null)
                    {
                        // get device from remaining devices, which contains scan response flags
                        var decommissioningDevice =
                            remainingDevices.FirstOrDefault(x => x.NetworkAddress == device.NetworkAddress);
                        if (decommissioningDevice != null)
                        {
                            Respond("device:gotWakeUp");
                            await Ble.WithConnectionTo(device, async client =>
                                {
                                    await delegatedTask(decommissioningDevice, client).ConfigureAwait(false);
                                    // Removed only after the delegated task completes, so a device
                                    // whose connection fails stays in the list and is waited for
                                    // again.
                                    remainingDevices.Remove(decommissioningDevice);
                                },
                                taskCancelled =>
                                {
                                    RespondWithError(AppResources.FailedToConnectToDevice);
                                    // Reports the connection failure and passes the cancellation
                                    // flag on to onFailure when one was given.
                                    return onFailure == null ? TaskTools.NoOp() : onFailure(decommissioningDevice, taskCancelled);
                                });
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    Respond("accessPoints:searchCanceledByUser", new { cancellationId });
                    foreach (var device in remainingDevices)
                    {
                        // Each device not yet handled is passed to onFailure with the flag set to
                        // true before the loop exits.
                        await onFailure(device, true).ConfigureAwait(false);
                    }

                    break;
                }
            }
        }
    }
}
