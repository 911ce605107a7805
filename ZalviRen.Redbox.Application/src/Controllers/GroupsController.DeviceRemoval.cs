/*
 * Removes devices from their groups over Bluetooth and keeps the local device and group records in
 * line with what the radio steps achieved. RemoveDevice chooses a route from the device's power
 * type, commissioning state and group-master status. It deletes the local record only when that
 * route reports success. RemoveDeviceOverride edits the group table when it can, then deletes the
 * record once the radio step returns. RemoveCommissionedDevice may use two connections: the first
 * resets the target, and the second, to the group master, rewrites the group table when the first
 * node is too old to do it. Results pass out of the connection callbacks through captured local
 * variables, and the group is flagged not stable whenever a table edit starts or a connection
 * fails.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class GroupsController : BaseController
    {
        /// <summary>
        /// Cancels the running task whose Guid is given as a string and waits for it to end. It
        /// then sends groups:discoverCompleted with the group key. Guid.Parse throws
        /// FormatException on a malformed id, and in that case no response is sent.
        /// </summary>
        public async Task CancelDiscover(string cancellationId, string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "groupKey", groupKey } });

            await App.CancelTaskAndWait(Guid.Parse(cancellationId)).ConfigureAwait(false);

            Respond("groups:discoverCompleted", groupKey);
        }

        /// <summary>
        /// Same cancellation as CancelDiscover, but no completion message follows, so the caller
        /// must not wait for one.
        /// </summary>
        public async Task CancelLowPowerWakeup(string cancellationId, string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "groupKey", groupKey } });

            await App.CancelTaskAndWait(Guid.Parse(cancellationId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Forced removal: the local record is deleted at the end even when the group-table edit or
        /// the network drop failed. The success of the radio steps is never checked.
        /// </summary>
        public async Task RemoveDeviceOverride(string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "deviceId", deviceKey } });

            var device = Models.Devices.ById(deviceKey);
            var currentGroup = Models.Groups.ById(device.GroupCloudId);

            // The group table is edited only for line-powered, commissioned devices. Battery or
            // uncommissioned devices go straight to the local delete with no radio traffic.
            if (device.IsLinePowered && device.IsCommissioned)
            {
                await OnAnyLinePoweredDeviceOf(device.GroupCloudId, async (client) =>
                {
                    // Any value other than NetworkAddress.Default is taken as the address of the
                    // node that now acts as group master. Default leaves the master flags and the
                    // coordinator untouched.
                    var newGmAddress = await RemoveDeviceFromGroupTable(client, device.NetworkAddress, (int)device.nLaApiVersion).ConfigureAwait(false);
                    if (newGmAddress != NetworkAddress.Default)
                    {
                        // The new master is looked up by address within the same group only. If no
                        // record matches, the local flags and CoordinatorId stay as they were,
                        // even though the table changed.
                        var newGm = Models.Devices.Where(d => d.GroupCloudId == device.GroupCloudId && d.NetworkAddress == newGmAddress).FirstOrDefault();
                        if (newGm != null)
                        {
                            // Set all devices to name newGm as GM
                            foreach (var remainingDevice in Models.Devices.Where(d => d.GroupCloudId == device.GroupCloudId).ToList())
                            {
                                // Exactly the records whose address equals newGmAddress end up
                                // with IsGroupMaster true, and every other record in the group
                                // gets false. The device being removed is still in this list, so
                                // it is updated too before it is deleted below.
                                remainingDevice.IsGroupMaster = remainingDevice.NetworkAddress == newGmAddress;
                                await Models.Devices.UpdateAsync(remainingDevice).ConfigureAwait(false);
                            }
                            // Update group's coordinator ID to be the cloud ID of newGm
                            currentGroup.CoordinatorId = newGm.CloudId;
                            await Models.Groups.UpdateAsync(currentGroup).ConfigureAwait(false);
                        }
                    }

                    // Release device from gateway network if the group was networked
                    if (currentGroup.IsNetworked)
                    {
                        try
                        {
                            var edgeDevice = Models.EdgeDevices.ById(currentGroup.EdgeDeviceKey);
                            var edgeDeviceId = edgeDevice.NetworkAddress.ToDeviceId();
                            // Legacy mode is needed only when the edge device supports the
                            // repeater feature and the removed device does not.
                            // TryToDropDeviceFromNetwork switches it on before the drop and off
                            // after it.
                            var needsEdgeDeviceLegacyMode = edgeDevice.SupportsNLaRepeater && !device.SupportsNLaRepeater;
                            await TryToDropDeviceFromNetwork(client, edgeDeviceId, device, currentGroup, needsEdgeDeviceLegacyMode).ConfigureAwait(false);
                        }
                        catch (KeyNotFoundException ex)
                        {
                            // An unknown edge-device key skips the network drop; the failure is
                            // recorded and the group-table work already done stands.
                            AppAnalytics.TrackException(ex, "Unknown device",
                                                              new Dictionary<string, string> { { "edgeDeviceId", currentGroup.EdgeDeviceKey } });
                            Log.Error($"{DateTime.Now} Could not get edge device: {ex}");
                        }
                    }
                },
                async (taskCancelled) =>
                {
                    // A user cancellation gives no error message, but a lost connection does. In
                    // both cases the group is marked not stable, because the table edit may not
                    // have completed.
                    if (!taskCancelled)
                    {
                        RespondWithError(AppResources.CouldNotConnectToGroupCoordinator);
                    }

                    RespondAccessPointsFree();

                    currentGroup.IsStable = false;
                    await Models.Groups.UpdateAsync(currentGroup).ConfigureAwait(false);
                }).ConfigureAwait(false); ;
            }

            // Runs after the connection attempt returns, whatever its outcome. An exception thrown
            // inside the connection helper would prevent the delete.
            await Models.Devices.DeleteAsync(device.CloudId).ConfigureAwait(false);
            RespondAccessPointsFree();
        }

        /// <summary>
        /// Normal removal, which deletes the local record only on confirmed success. Battery
        /// devices go first, so the group-master refusal applies only to line-powered ones.
        /// Commissioned line-powered devices take RemoveCommissionedDevice, and the rest take
        /// RemoveUncommissionedDevice.
        /// </summary>
        public async Task RemoveDevice(string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "deviceId", deviceKey } });

            var device = Models.Devices.ById(deviceKey);
            var currentGroup = Models.Groups.First(g => g.CloudId == device.GroupCloudId);
            var networkAddress = device.NetworkAddress;
            // Finds a current scan response from the same address in the same group. Its
            // GroupMaster flag counts as well as the stored IsGroupMaster, so a node the scan
            // reports as master is refused even if the record says otherwise.
            var detectedDevice = Models.ScanResponses.Where(d => d is RedboxDevice).Cast<RedboxDevice>().FirstOrDefault(sr => sr.NetworkAddress == networkAddress && sr.GroupId == currentGroup.GroupId);
            var deviceDecommissioned = false;
            var decommissionResult = SingleDecommissionResult.Failed;
            // Worked case: a device at API version 1 whose record has IsGroupMaster true gives
            // true and is refused. The same device at API version 2 gives false and goes on to
            // RemoveCommissionedDevice, which decides from the connected node instead.
            var cannotDecommissionGM = (int)device.nLaApiVersion <= 1 && ((detectedDevice != null && detectedDevice.Flags.HasFlag(RedboxDeviceFlags.GroupMaster)) || device.IsGroupMaster);

            try
            {
                if (!device.IsLinePowered)
                {
                    deviceDecommissioned = await RemoveBatteryDevice(device).ConfigureAwait(false);
                }
                else if (cannotDecommissionGM)
                {
                    RespondWithError(AppResources.CannotDecommissionGroupMonitor);
                    RespondAccessPointsFree();
                    return;
                }
                else if (device.IsCommissioned)
                {
                    decommissionResult = await RemoveCommissionedDevice(device).ConfigureAwait(false);
                    deviceDecommissioned = decommissionResult == SingleDecommissionResult.Success;
                }
                else
                {
                    deviceDecommissioned = await RemoveUncommissionedDevice(device).ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException)
            {
                // A cancelled removal task is reported as device:notFound, except that the
                // group-master refusal still wins when it applies.
                if (cannotDecommissionGM)
                {
                    RespondWithError(AppResources.CannotDecommissionGroupMonitor);
                    RespondAccessPointsFree();
                    return;
                }
                else
                {
                    // Device is not nearby, notify caller
                    Respond("device:notFound", new { deviceId = device.CloudId });
                    RespondAccessPointsFree();
                    return;
                }
            }
            finally
            {
                // The finally block runs on every exit, including the early returns above, so
                // RespondAccessPointsFree is always sent at least once.
                RespondAccessPointsFree();
            }

            if (deviceDecommissioned)
            {
                await Models.Devices.DeleteAsync(device.CloudId).ConfigureAwait(false);
            }
            else
            {
                // Battery and uncommissioned failures never set decommissionResult, so they stay
                // Failed and are reported as device:notFound.
                // FailedReadingConnectedDeviceCapabilities falls to the last branch and shows
                // FailedToReadDevice.
                if(decommissionResult == SingleDecommissionResult.Failed)
                {
                    Respond("device:notFound", new { deviceId = device.CloudId });
                }
                else if(decommissionResult == SingleDecommissionResult.CannotDecommissionGm)
                {
                    RespondWithError(AppResources.CannotDecommissionGroupMonitor);
                }
                else
                {
                    RespondWithError(AppResources.FailedToReadDevice);
                }
            }
        }

        /// <summary>
        /// Waits for the device itself to be seen, connects to it and factory-resets it by its own
        /// id. If it is not found, false is returned without connecting. True is returned only if
        /// both packets complete without NoPacketResponseReceivedException; other exceptions
        /// propagate to RemoveDevice.
        /// </summary>
        private async Task<bool> RemoveUncommissionedDevice(Device device)
        {
            var result = false;
            var bleDevice = await WaitForGroupedDevice(device).ConfigureAwait(false);

            if (bleDevice == null)
            {
                return false;
            }

            // The failure callback is empty, so a failed or cancelled connection simply leaves
            // result false.
            await Ble.WithConnectionTo(bleDevice,
                    async (client) =>
                    {
                        try
                        {
                            // The settings read happens inside the try, so no response to it also
                            // ends in false before any reset is sent.
                            var unitcommissionedDefaultSettingsPayload = await client.ReadDefaultSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                            DeviceId targetDeviceId = device.NetworkAddress.ToDeviceId();
                            await client.FactoryResetAsync(targetDeviceId).ConfigureAwait(false);
                            await Task.Delay(100).ConfigureAwait(false);
                            result = true;
                        }
                        catch (NoPacketResponseReceivedException ex)
                        {
                            AppAnalytics.TrackException(ex, "Failed to remove uncommissioned device",
                                                            new Dictionary<string, string> { { "deviceId", device.CloudId } });
                        }
                    },
                    async (taskCancelled) =>
                    {

                    }).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Connects to any line-powered node of the group, not necessarily the target. It resets
        /// the target and rewrites the group table without it, choosing the route from the
        /// connected node's API version and role. The result is set inside the callbacks, and
        /// anything that returns early leaves the last value assigned.
        /// </summary>
        private async Task<SingleDecommissionResult> RemoveCommissionedDevice(Device device)
        {
            var result = SingleDecommissionResult.Failed;
            var currentGroup = Models.Groups.First(g => g.CloudId == device.GroupCloudId);
            // The connected node may be the group master, the target, or neither, so the two flags
            // computed below decide how packets are addressed. A null result returns Failed
            // without touching the group.
            var bleDevice = await WaitForGroupedLinePoweredDevice(currentGroup.CloudId, false, -1).ConfigureAwait(false);
            if(bleDevice == null)
            {
                result = SingleDecommissionResult.Failed;
            }
            else
            {
                // The group is flagged not stable and saved before any radio traffic, so an
                // interrupted removal leaves that mark in place.
                currentGroup.IsStable = false;
                await Models.Groups.UpdateAsync(currentGroup).ConfigureAwait(false);

                var isGmConnected = bleDevice.Flags.HasFlag(RedboxDeviceFlags.GroupMaster);
                var isSelectedDeviceConnected = bleDevice.NetworkAddress == device.NetworkAddress;
                // Set inside the connection callback and read only after that connection has
                // closed, to decide whether to open a second one to the group master.
                var writeGroupTableFromGm = false;

                Log.Debug($"Single device decommisison, connected device is GM: {isGmConnected}");
                Log.Debug($"Single device decommisison, connected device is selected: {isSelectedDeviceConnected}");

                await Ble.WithConnectionTo(bleDevice,
                    async (client) =>
                    {
                        // Release device from gateway network if the group was networked
                        if (currentGroup.IsNetworked)
                        {
                            try
                            {
                                var edgeDevice = Models.EdgeDevices.ById(currentGroup.EdgeDeviceKey);
                                var edgeDeviceId = edgeDevice.NetworkAddress.ToDeviceId();
                                var needsEdgeDeviceLegacyMode = edgeDevice.SupportsNLaRepeater && !device.SupportsNLaRepeater;
                                await TryToDropDeviceFromNetwork(client, edgeDeviceId, device, currentGroup, needsEdgeDeviceLegacyMode).ConfigureAwait(false);
                            }
                            catch (KeyNotFoundException ex)
                            {
                                AppAnalytics.TrackException(ex, "Unknown device",
                                                                new Dictionary<string, string> { { "edgeDeviceId", currentGroup.EdgeDeviceKey } });
                                Log.Error($"{DateTime.Now} Could not get edge device: {ex}");
                            }
                        }

                        // A blank Device carries only the connected node's two payloads, so the
                        // API version read below describes the connected node, not the target.
                        var connectedDevice = new Device();
                        try
                        {
                            connectedDevice.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                            connectedDevice.CapabilitiesPayload = await client.ReadCapabilitiesAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException ex)
                        {
                            AppAnalytics.TrackException(ex, "Failed to read device capabilities", new Dictionary<string, string>
                            {
                                {"groupKey", currentGroup.CloudId },
                                {"networkAddress", bleDevice.NetworkAddress.ToString() }
                            });
                            // Ends the callback early. RemoveDevice turns this value into the
                            // FailedToReadDevice error, and the group stays marked not stable.
                            result = SingleDecommissionResult.FailedReadingConnectedDeviceCapabilities;
                            return;
                        }

                        var connectedDeviceApiVersion = connectedDevice.nLaApiVersion;
                        
                        Log.Debug($"Connected device api version: {connectedDeviceApiVersion}");

                        // Below V2 there are three cases. If the master is connected and is the
                        // target, removal is refused. If the master is connected and the target is
                        // another node, the target is reset and a Version1 table is written on
                        // this link. If a non-master node is connected, the target is reset and
                        // the table is deferred to the master. At V2 or higher, a Version2 table
                        // is always written here.
                        if (connectedDeviceApiVersion < AirApiVersion.V2)
                        {
                            /*
                             * Can't reset or remove device from group table without terminal node support
                             */
                            if (isGmConnected)
                            {
                                if (isSelectedDeviceConnected)
                                {
                                    result = SingleDecommissionResult.CannotDecommissionGm;
                                    return;
                                }
                                else
                                {
                                    // The reset is addressed by the target's network id because
                                    // the connected master is a different node. Afterwards,
                                    // control falls through to Success.
                                    await client.RestoreFactorySettingsAsync(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                                    await RewriteGroupTableAsync(client, device, RewriteGroupTable.Version1).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                // The selected device is reset here, addressed as the connected
                                // device when it is the one connected. Only the group master
                                // connection that follows rewrites the table.
                                await client.RestoreFactorySettingsAsync(isSelectedDeviceConnected ? DeviceId.RedboxConnectedId : device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);

                                /*
                                 * We can't rewrite group table while connected to a device with
                                 * API version < 2 because it does not support terminal nodes.
                                 * Release connection and return a flag so that the GM can
                                 * be connected to to restore the group table.
                                 */
                                writeGroupTableFromGm = true;
                                // Returning here skips the Success assignment, so result stays
                                // Failed unless the group-master connection below succeeds.
                                return;
                            }
                        }
                        else
                        {
                            if (isSelectedDeviceConnected)
                            {
                                // The table is rewritten on this connection first, and only then
                                // is the connected node, which is the target, reset.
                                await RewriteGroupTableAsync(client, device, RewriteGroupTable.Version2).ConfigureAwait(false);
                                await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                            }
                            else
                            {
                                try
                                {
                                    await client.RestoreFactorySettingsAsync(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                                }
                                catch (NoPacketResponseReceivedException ex)
                                {
                                    // Device is not nearby, cannot reset its settings and will not be removable
                                    AppAnalytics.TrackException(ex,
                                        "Failed to reset device",
                                        new Dictionary<string, string>() { { "deviceId", device.CloudId } }
                                    );
                                    try
                                    {
                                        // A second reset attempt uses the ToKludgyDeviceId form of
                                        // the same id. If it answers, control skips the fallbacks
                                        // and goes to the table rewrite.
                                        await client.RestoreFactorySettingsAsync(device.NetworkAddress.ToDeviceId().ToKludgyDeviceId()).ConfigureAwait(false);
                                    }
                                    catch (NoPacketResponseReceivedException)
                                    {
                                        AppAnalytics.TrackException(ex,
                                            "Failed to reset kludgy device",
                                            new Dictionary<string, string>() { { "deviceId", device.CloudId } }
                                        );
                                        result = SingleDecommissionResult.Failed;

                                        // Fallback for when n-LaP channel switch is not available to GM or received from nighthawk node (app doesn't know how to use the gateway bridges...)
                                        if (isGmConnected && connectedDeviceApiVersion >= AirApiVersion.V4)
                                        {
                                            Log.Info("Attempting to decommission via other channels");
                                            try
                                            {
                                                var rfSettingsPayload = await client.ReadRfSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                                                var originGmRfChannel = rfSettingsPayload.Channel;
                                                // Cast<byte> relies on RfChannel having byte as its
                                                // underlying type. The list then drops 255 and the
                                                // master's current channel, so each remaining
                                                // channel is tried once.
                                                var allRfChannels = Enum.GetValues(typeof(RfChannel)).Cast<byte>().Select(r => (int)r).ToList();

                                                // Remove the invalid channel
                                                allRfChannels.Remove(255);
                                                allRfChannels.Remove((int)originGmRfChannel);
                                                
                                                // Connected device (GM) is nearby and went directly into network mode, so very likely to be in the same channel as the device
                                                foreach (var rfChannel in allRfChannels)
                                                {
                                                    try
                                                    {
                                                        // Each channel first moves the master onto it and
                                                        // then sends the reset. The first reset that gets a
                                                        // response sets Success and stops the loop, and
                                                        // silence moves on to the next channel.
                                                        await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, (RfChannel)(byte)rfChannel).ConfigureAwait(false);
                                                        await client.RestoreFactorySettingsAsync(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                                                        result = SingleDecommissionResult.Success;
                                                        break;
                                                    }
                                                    catch (NoPacketResponseReceivedException)
                                                    {

                                                    }
                                                }
                                                // After the loop, the master is put back on its
                                                // original channel, whether or not any channel
                                                // answered.
                                                await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, originGmRfChannel).ConfigureAwait(false);
                                                // If no channel answered, the callback ends as
                                                // Failed without touching the group table. On
                                                // success, control falls through to the Version2
                                                // rewrite.
                                                if (result != SingleDecommissionResult.Success)
                                                    return;
                                            }
                                            catch (NoPacketResponseReceivedException)
                                            {
                                                // No response to the RF settings read or to the
                                                // final channel restore also ends the removal as
                                                // Failed.
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            return;
                                        }
                                    }
                                }
                                // Reached after a successful reset by the direct id, the
                                // ToKludgyDeviceId form or the channel search. The target is then
                                // removed from the table.
                                await RewriteGroupTableAsync(client, device, RewriteGroupTable.Version2).ConfigureAwait(false);
                            }
                        }

                        // Only paths that did not return early get here, so Success means the
                        // reset and any table rewrite on this link completed.
                        result = SingleDecommissionResult.Success;
                    },
                    async (taskCancelled) =>
                    {
                        // On a failed or cancelled connection, the group is kept marked not stable
                        // and result keeps its last value, normally Failed.
                        currentGroup.IsStable = false;
                        await Models.Groups.UpdateAsync(currentGroup).ConfigureAwait(false);
                    }).ConfigureAwait(false);

                if (writeGroupTableFromGm)
                {
                    // A second connection, this time to the group's master, performs the table
                    // rewrite that the older non-master node could not do.
                    await OnGroupMasterOf(device.GroupCloudId, async (client) =>
                    {
                        var connectedDevice = new Device();
                        try
                        {
                            connectedDevice.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                            connectedDevice.CapabilitiesPayload = await client.ReadCapabilitiesAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);

                            // Like the branch above, this picks the table version from the
                            // connected device's API version.
                            var rewriteGroupTableVersion = connectedDevice.nLaApiVersion < AirApiVersion.V2 ? RewriteGroupTable.Version1 : RewriteGroupTable.Version2;

                            await RewriteGroupTableAsync(client, device, rewriteGroupTableVersion).ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException ex)
                        {
                            AppAnalytics.TrackException(ex, "Failed to rewrite group table", new Dictionary<string, string>
                            {
                                {"groupKey", currentGroup.CloudId }
                            });
                            // If the rewrite fails, result stays Failed, because the first
                            // callback returned before it could set Success. RemoveDevice then
                            // reports device:notFound.
                            return;
                        }
                        result = SingleDecommissionResult.Success;
                    }
                    , async (taskCanceled) =>
                    {
                        currentGroup.IsStable = false;
                        await Models.Groups.UpdateAsync(currentGroup).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }
            }

            // Sent on every path of this method, including when no group device was found.
            RespondAccessPointsFree();
            return result;
        }

        /// <summary>
        /// Asks the edge device, through the connected node, to drop the target's address from the
        /// group's network data. A false reply or no response is only logged and tracked, never
        /// raised. Legacy mode is switched on before the request and off after it when the flag is
        /// set.
        /// </summary>
        private async Task TryToDropDeviceFromNetwork(RedboxBleClient client, DeviceId edgeDeviceId, Device device, Group group, bool needsEdgeDeviceLegacyMode)
        {
            if (needsEdgeDeviceLegacyMode)
                await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, true).ConfigureAwait(false);

            try
            {
                var successful = await client.DropFromNetwork(edgeDeviceId, device.NetworkAddress, group.GroupId).ConfigureAwait(false);
                if (!successful)
                {
                    Log.Error($"Failed to drop {device.NetworkAddress} from network");
                }
            }
            catch (NoPacketResponseReceivedException ex)
            {
                AppAnalytics.TrackException(ex, "Failed to drop device from network",
                                                new Dictionary<string, string> { { "deviceId", device.CloudId } });
                Log.Error($"Drop {device.NetworkAddress} from network timed out");
            }

            if (needsEdgeDeviceLegacyMode)
                await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes a whole group from the gateway side in two independent steps: deleting its
        /// network data on the edge device, then clearing its group data. No response to the first
        /// step is logged, and the second step still runs.
        /// </summary>
        private async Task TryToDropGroupFromNetwork(RedboxBleClient client, DeviceId edgeDeviceId, Group group, bool needsEdgeDeviceLegacyMode)
        {
            if (needsEdgeDeviceLegacyMode)
                await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, true).ConfigureAwait(false);

            try
            {
                await client.DeleteNetworkGroupData(edgeDeviceId, group.GroupId).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException ex)
            {
                AppAnalytics.TrackException(ex, "Failed to delete group from network",
                                                new Dictionary<string, string> { { "groupKey", group.CloudId } });
                Log.Error($"Delete group {group.GroupId} from network timed out");
            }

            try
            {
                await client.ClearGroupData(group.GroupId).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException ex)
            {
                AppAnalytics.TrackException(ex, "Failed to decommission group on gateway",
                                                new Dictionary<string, string> { { "groupKey", group.CloudId } });
                Log.Error($"Group {group.GroupId} decommission on gateway timed out");
            }

            // Legacy mode is switched back off only after both steps have been tried, matching the
            // switch-on at the start.
            if (needsEdgeDeviceLegacyMode)
                await TrySetEdgeDeviceLegacyMode(client, edgeDeviceId, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps a progress state onto the deviceProgression step of the view model. InProgress
        /// starts the step, Failed and Succeeded finish it with that state, and any other value
        /// skips it.
        /// </summary>
        private void NotifySettingsChanged(ProgressState state, string succeededDeviceKey, string failedDeviceKey)
        {
            switch (state)
            {
                case ProgressState.InProgress:
                    _viewModel.Start("deviceProgression");
                    break;
                case ProgressState.Failed:
                    _viewModel.Finish("deviceProgression", ProgressState.Failed);
                    break;
                case ProgressState.Succeeded:
                    _viewModel.Finish("deviceProgression", ProgressState.Succeeded);
                    break;
                default:
                    _viewModel.Skip("deviceProgression");
                    break;
            }
        }
    }
}
