/*
 * Handles group requests for Redbox commissioning: listing a site's groups, selecting a group and
 * loading its devices, creating and renaming groups, and adding a scanned device to a group. Each
 * public method reads and writes through the shared Models store and answers the client with
 * Respond or RespondWithError under event names such as "groups:updated". Select and
 * CacheAndDiscover first call nLightAirSelectGroupAsync, and the reads of Models.Devices that
 * follow come after that call. Early rejections and caught errors in AddDevice, and every exit
 * from CacheAndDiscover, end with RespondAccessPointsFree.
 */
using System;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class GroupsController : BaseController
    {
        public GroupsController(App app)
            : base(app)
        { }

        GenericProgressViewModel _viewModel;

        /// <summary>
        /// Filters stored groups by SiteCloudId. When the site has no groups nothing is sent, so
        /// the client never receives an empty list.
        /// </summary>
        public void Get(string siteKey)
        {
            var groups = Models.Groups.Where(g => g.SiteCloudId == siteKey).ToList();

            if (groups.Count > 0)
            {
                Respond("groups:updated", groups);
            }
        }

        /// <summary>
        /// Order matters: switch the group, seed compatibility, send devices, then behaviors and
        /// settings only if some device is commissioned, then the sanity check. A group with no
        /// devices still gets commissioningStarted, but no devices:updated and no sanity check.
        /// </summary>
        public async Task Select(string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "groupKey", groupKey } });

            try
            {
                await Models.nLightAirSelectGroupAsync(groupKey).ConfigureAwait(false);

                var devices = Models.Devices.ToList();
                // seed backwards compatibility flags
                SeedCompatibility(devices);

                if (devices.Count() > 0)
                {
                    SendDevices(devices);
                    if (devices.Any(d => d.IsCommissioned == true))
                    {
                        RespondWithBehaviors(groupKey, true);
                        // Reads Models.Devices again instead of the local list, and takes every
                        // device's CloudId, including uncommissioned ones.
                        var devcs = Models.Devices
                            .Select(d => d.CloudId);
                        UpdateSettings(devcs.ToList(), true);
                    }
                    
                    await PerformSanityCheck(groupKey).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure in loading, sending or the sanity check ends up here, so the return
                // skips commissioningStarted.
                AppAnalytics.TrackException(ex, "Group loading error", new Dictionary<string, string> { { "groupKey", groupKey } });
                Log.Error(ex.ToString());

                // The user sees a load error, and commissioningStarted is not sent.
                RespondWithError(Resources.AppResources.GroupLoadingFailed);
                return;
            }

            // This is sent only when loading succeeded.
            Respond("group:commissioningStarted", groupKey);
        }

        /// <summary>
        /// Repairs stored group and device state so it agrees with the loaded devices, saving each
        /// change with UpdateAsync. It runs the checks in order on the same currentGroup object, so
        /// later checks see earlier edits.
        /// </summary>
        async Task PerformSanityCheck(string groupKey)
        {
            var devicesInGroup = Models.Devices.ToList();
            var currentGroup = Models.Groups.ById(groupKey);

            // Verify that Coordinator ID was set
            if (currentGroup.CoordinatorId == null)
            {
                // The coordinator is filled in only when all devices are commissioned and exactly
                // one is group master. For example, three commissioned devices with one master set
                // CoordinatorId to that master's CloudId. An empty list passes All but fails the
                // count of one.
                if (devicesInGroup.All(d => d.IsCommissioned))
                {
                    // Group has a single group monitor
                    if (devicesInGroup.Count(d => d.IsGroupMaster) == 1)
                    {
                        // Get that group monitor
                        var currentGm = devicesInGroup.First(d => d.IsGroupMaster);
                        currentGroup.CoordinatorId = currentGm.CloudId;
                        await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);
                        Log.Info($"Null Coordinator Address set to {currentGm.NetworkAddress}");
                    }
                }
            }

            if (devicesInGroup.All(d => d.IsCommissioned))
            {
                // More than one master is only logged. Nothing is changed.
                if (devicesInGroup.Count(d => d.IsGroupMaster) > 1)    
                {
                    Log.Error($"{currentGroup.Name} group has more than one device flagged as the group monitor");
                }                
            }

            // Radio mismatch group flag check
            // If group has radio mismatch flag set and now all devices within group seem to be on the same RF channel
            if (currentGroup.Flags.HasFlag(GroupFlags.HasRadioMismatch) && !devicesInGroup.Any(d => (d.RFChannel != currentGroup.RfChannel)))
            {
                // Clear the connected edge device if there was one
                currentGroup.EdgeDeviceKey = null;
                // Clear the group radio mismatch flag
                currentGroup.UnsetFlag(GroupFlags.HasRadioMismatch);
                // The cleared edge device key and the cleared mismatch flag are saved in one
                // update. With no devices, Any is false, so an empty flagged group is also
                // cleared.
                await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);
                Log.Info($"Group radio mismatch has been cleared.");
            }

            // Without an edge device, every device marked networked is reset and saved one at a
            // time.
            if (!currentGroup.HasEdgeDevice)
            {
                // incorrectly set device network flag
                if (devicesInGroup.Any(d => d.IsNetworked))
                {
                    foreach (var dev in devicesInGroup)
                    {
                        var deviceItem = dev;
                        if (deviceItem.IsNetworked)
                        {
                            deviceItem.IsNetworked = false;
                            await Models.Devices.UpdateAsync(deviceItem, false).ConfigureAwait(false);
                            Log.Info($"Device {deviceItem.NetworkAddress} should not be networked");
                        }
                    }
                }
            }

            if (!currentGroup.HasEdgeDevice &&
                currentGroup.Flags.HasFlag(GroupFlags.IsNotFullyNetworked))
            {
                // Clears the not-fully-networked flag whenever the group has no edge device.
                currentGroup.UnsetFlag(GroupFlags.IsNotFullyNetworked);
                await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);
                Log.Info("Group not fully networked has been cleared.");
            }
            
            // Clear failed firmware updates.
            if (currentGroup.FirmwareUpdateState == FirmwareUpdateVerificationState.Failure &&
                devicesInGroup.Count == 0)
            {
                // A failed firmware state is reset only when the group has no devices left.
                currentGroup.SetFirmwareUpdateStatusStable();
                await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);
                Log.Info("Group firmware state has been cleared.");
            }
        }

        void SeedCompatibility(List<Device> devices)
        {
            // Runs CheckDeviceCompatibility on each device object in place. Select calls this
            // before sending, so the sent devices carry whatever it sets.
            devices.ForEach(d => d.CheckDeviceCompatibility());
        }

        void SendDevices(List<Device> devices)
        {
            if (devices.Count > 0)
            {
                Respond("devices:updated", devices);
            }
        }

        /// <summary>
        /// Has no catch. Exceptions reach the caller, but the finally block first releases the
        /// access points.
        /// </summary>
        public async Task CacheAndDiscover(string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "groupKey", groupKey } });

            try
            {
                await Models.nLightAirSelectGroupAsync(groupKey).ConfigureAwait(false);

                await DiscoverGroup(groupKey).ConfigureAwait(false);
            }
            finally
            {
                RespondAccessPointsFree();
            }
        }

        /// <summary>
        /// Reserves a group ID before building the group. An IndexOutOfRangeException from that
        /// path is reported as an empty group ID bank. Other exceptions propagate.
        /// </summary>
        public async Task Create(string siteKey, string name, string edgeDeviceId)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "siteKey", siteKey }, { "edgeDeviceId", edgeDeviceId } });

            try
            {
                // Get/reserves group ID.
                nLight.Ids.GroupId newGroupId = await Models.nLightAirReserveGroupId(false).ConfigureAwait(false);

                // A new group starts stable, with a zero table timestamp and an empty CRC.
                var group = new Group
                {
                    Name = Group.ClipName(name),
                    SiteCloudId = siteKey,
                    GroupId = newGroupId,
                    LastTableWrite = new GroupTableTimestamp(0),
                    GroupTableCrc = string.Empty,
                    EdgeDeviceKey = edgeDeviceId,
                    IsStable = true,
                    ProductType = Sys_ProductTypeValue.Redbox
                };

                // The group returned by AddAsync, not the local object, is sent in group:added.
                group = await Models.Groups.AddAsync(group, false).ConfigureAwait(false);

                Respond("group:added", group);
            }
            catch (IndexOutOfRangeException e)
            {
                AppAnalytics.TrackException(e, "Group ID bank is empty", new Dictionary<string, string> { { "siteKey", siteKey } });
                RespondWithError(Resources.AppResources.BankGroupEmpty);
            }
        }

        public async Task Update(string groupKey, string name)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "groupKey", groupKey } });
            // First throws if no group has this key. The clipped name is saved and no response is
            // sent.
            var group = Models.Groups.First(g => g.CloudId == groupKey);
            group.Name = Group.ClipName(name);
            await Models.Groups.UpdateAsync(group, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks run in order, and each rejection sends an error and frees the access points. The
        /// checks are radio mismatch, scan response not found, device already in this group,
        /// unsupported scan format, and a first device that is not line powered. A device
        /// registered to a different group passes the check.
        /// </summary>
        public async Task AddDevice(Guid accessPointId, string groupKey, int x, int y)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "groupKey", groupKey }, { "coordinates", $"{x}, {y}" } });

            var group = Models.Groups.First(g => g.CloudId == groupKey);

            if (group.Flags.HasFlag(GroupFlags.HasRadioMismatch))
            {
                RespondWithError(Resources.AppResources.GroupNetworkChannelMigrationIncomplete);
                RespondAccessPointsFree();
                return;
            }

            // Looks up the scan response by access point ID among RedboxDevice entries only.
            var devSr = Models.ScanResponses.Where(d => d is RedboxDevice).Cast<RedboxDevice>().FirstOrDefault(dev => dev.Id == accessPointId);

            if (devSr != null)
            {
                var existingDevice = await Models.Devices.ByNetworkAddress(devSr.NetworkAddress).ConfigureAwait(false);
                if(existingDevice != null)
                {
                    if (existingDevice.GroupCloudId == groupKey)
                    {
                        RespondWithError(Resources.AppResources.DeviceAlreadyAssignedToGroup);
                        RespondAccessPointsFree();
                        return;
                    }
                }
            }
            else
            {
                // A missing scan response is reported to the user as a timed-out request.
                RespondWithError(Resources.AppResources.RequestTimedOut);
                RespondAccessPointsFree();
                return;
            }

            var groupDevice = new Device
            {
                GroupCloudId = group.CloudId,
                SiteCloudId = group.SiteCloudId,
                GroupCoordinates = new GridCoordinates(x, y),
                IsCommissioned = false,
                MacId = devSr.MacId,
                ProductType = Sys_ProductTypeValue.Redbox
            };

            // Only scan response format versions 4 to 6 are accepted. For example, 3 or 7 is
            // rejected with DeviceRequiresUpdate.
            if((int)devSr.ScanResponseFormatVersion < 4 || (int)devSr.ScanResponseFormatVersion > 6)
            {
                RespondWithError(Resources.AppResources.DeviceRequiresUpdate);
                RespondAccessPointsFree();
                return;
            }

            var totalDevCount = Models.Devices.ToArray().Length;
            // When Models.Devices holds no devices, the device being added must be line powered.
            // For example, adding a battery-only device to an empty group is refused.
            if (totalDevCount == 0 && !devSr.Flags.HasFlag(RedboxDeviceFlags.LinePowered))
            {
                RespondWithError(Resources.AppResources.RequiresLinePoweredDeviceFirst);
                RespondAccessPointsFree();
                return;
            }

            try
            {
                // With a BLE client, its curtsy is paused, the connection is held, and there is a
                // 100 ms wait before registering. Without one, the overload that takes no client
                // is used.
                var bleDevice = await Ble.GetRedboxBleClientAsync(accessPointId, true).ConfigureAwait(false);

                if (bleDevice != null)
                {
                    bleDevice.PauseCurtsyAndStayConnected();

                    await Task.Delay(100).ConfigureAwait(false);

                    await SetRfSettingsAndRegisterDevice(bleDevice, accessPointId, groupDevice, devSr, group).ConfigureAwait(false);
                }
                else
                {
                    await SetRfSettingsAndRegisterDevice(accessPointId, groupDevice, devSr, group).ConfigureAwait(false);
                }
            }
            catch (IndexOutOfRangeException e)
            {
                // An IndexOutOfRangeException from registration is treated as an empty device ID
                // bank.
                AppAnalytics.TrackException(e, "Device ID bank is empty", new Dictionary<string, string> { { "groupKey", groupKey } });
                RespondWithError(Resources.AppResources.BankDeviceEmpty);
                RespondAccessPointsFree();
            }
            catch (Exception e)
            {
                // Any other failure is shown as a connection error and logged in full.
                AppAnalytics.TrackException(e, "Unknown error while adding device", new Dictionary<string, string> { { "groupKey", groupKey } });
                Log.Error("An error occured trying to add device to grid: " + e.ToString());
                RespondWithError(Resources.AppResources.CouldNotConnectToDevice);
                RespondAccessPointsFree();
            }
        }
    }
}
