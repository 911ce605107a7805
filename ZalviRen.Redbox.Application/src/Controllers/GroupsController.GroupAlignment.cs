/*
 * Takes a group's fixtures out of service and reads their alignment data over a Bluetooth client.
 * Decommissioning first unlinks a networked group from its edge device and clears the stored
 * networked flags of its devices. It then factory-resets each non-coordinator line-powered device
 * and finally the coordinator, recording each success in the shared successTable. The coordinator
 * is reset only once that table reports every other device done. Alignment querying runs batched
 * configuration discovery through the master device connection and, on cancellation, fills the
 * report with placeholder results for devices that have none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.CommandProtocol;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Views;
using ZalviRen.Redbox.Application.Views.Screens;
using ZalviRen.Redbox.Application.Services;
using ZalviRen.Utils.Threading;
using GroupCollection = System.Collections.Generic.Dictionary<int, ZalviRen.nLight.SensorNet.Packets.Redbox.GroupDetailInfoEntry>;
using DeviceIdNameMap = System.Collections.Generic.Dictionary<string, string>;
using LoggerFactory = ZalviRen.Redbox.Application.Logging.LoggerFactory;
using ZalviRen.Utils.Truth;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Utilities;
using static ZalviRen.Redbox.Application.Logging.LogExtensions;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class GroupsController : BaseController
    {
        public async Task DecommissionFixtures(RedboxBleClient client, string groupKey)
        {
            // First throws when no group has this CloudId, so an unknown key stops the method
            // before any device is touched.
            var group = ModelContext.Models.Groups.First(g => g.CloudId == groupKey);
            if (group.IsNetworked)
            {
                EdgeDevice device = null;
                try
                {
                    device = ModelContext.Models.EdgeDevices.ById(group.EdgeDeviceKey);
                }
                catch (KeyNotFoundException keyNotFoundException)
                {
                    // A missing edge device is only tracked and logged; device stays null, the
                    // unlinking block is skipped, and the factory resets below still run.
                    AppAnalytics.TrackException(keyNotFoundException, "Unknown device", new Dictionary<string, string> { ["edgeDeviceId"] = group.EdgeDeviceKey });
                    Log.Error($"{DateTime.Now} Could not get edge device: {keyNotFoundException}");
                }
                if (device != null)
                {
                    var networkAddress = device.NetworkAddress.ToDeviceId();
                    var repeaters = new List<Device>(successTable.LinePoweredDevices.Where(d => d.DeviceFlags.HasFlag(DeviceStatusFlags.IsNetworked)));
                    // The edge device is treated as a repeater only when it supports the repeater
                    // feature and at least one networked line-powered device does not.
                    var representativeIsRepeater = device.SupportsNLaRepeater && repeaters.Any(d => !d.SupportsNLaRepeater);
                    await ModelContext.TryToDropGroupFromNetwork(client, networkAddress, group, representativeIsRepeater).ConfigureAwait(false);
                    foreach(var repeater in repeaters)
                    {
                        repeater.IsNetworked = false;
                        await ModelContext.Models.Devices.UpdateAsync(repeater, false).ConfigureAwait(false);
                    }
                    foreach (var battDev in successTable.BatteryDevices)
                    {
                        // Only battery devices still present in the device model are updated; the
                        // rest are skipped.
                        if (!ModelContext.Models.Devices.Any(d => d.CloudId == battDev.CloudId)) continue;

                        battDev.IsNetworked = false;
                        await ModelContext.Models.Devices.UpdateAsync(battDev, false).ConfigureAwait(false);
                    }
                    // Clearing EdgeDeviceKey leaves the group without a link to its edge device
                    // once the stored flags are cleared.
                    group.EdgeDeviceKey = null;
                    await ModelContext.Models.Groups.UpdateAsync(group, false).ConfigureAwait(false);
                }
            }

            var pendingDevices = ModelContext.Models.Devices;
            // If any device in the model is a migration-group master, the client is switched to
            // AccessPoint mode for the resets and back to AccessPointRepeater after the
            // non-coordinator resets.
            var isMigrationGroup = pendingDevices.Any(x => x.HasCapability(CapabilityType.MigrationGroupMember) && x.IsGroupMaster);
            if (isMigrationGroup)
            {
                await client.SetNetworkMode(RedboxNetworkMode.AccessPoint).ConfigureAwait(false);
            }

            // Resets one device, passing delay through to RestoreFactorySettingsAsync. A success
            // marks the device's address in successTable. Any exception is tracked, logged and
            // turned into false, so one failure does not stop the remaining resets.
            async Task<bool> tryResetDeviceWithDelay(Device device, int delay)
            {
                var address = device.NetworkAddress;
                try
                {
                    await client.RestoreFactorySettingsAsync(address.ToDeviceId(), false, delay)
                                .ConfigureAwait(false);
                    successTable.MarkSuccessful(address);
                    return true;
                }
                catch (Exception e)
                {
                    AppAnalytics.TrackException(e, "Failed to decommission device", new Dictionary<string, string> { ["deviceId"] = device.CloudId });
                    Log.Error($"Couldn't decommission device: {e}");
                }
                return false;
            }

            // -1 is the delay value used for resets that are not staggered.
            Task<bool> tryResetIt(Device device) => tryResetDeviceWithDelay(device, -1);

            var nonCoordinators = successTable.NonCoordinatorLinePoweredDevices.ToList();
            // All returns true for an empty list, so a group with no non-coordinators takes the
            // repeater branch, whose loops then do nothing.
            var repeaterGroup = nonCoordinators.All(d => (int)d.nLaApiVersion >= 7);
            Log.Info($"Decommissioning devices for a {(repeaterGroup ? "" : "non-")}repeater group...");

            if (repeaterGroup)
            {
                var responsesExpected = new List<Device>();
                var noResponsesExpected = new List<Device>();

                foreach (var device in nonCoordinators)
                {
                    var hasResponse = true;
                    try
                    {
                        // hasResponse stays true when the ping throws or returns null; it becomes
                        // false only for a reply whose IsRepeater is false.
                        var npp = await client.NetworkPing(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                        hasResponse = npp == null || npp.IsRepeater;
                    }
                    catch (Exception) { /* ignore exception*/ }

                    if (hasResponse)
                    {
                        responsesExpected.Add(device);
                    }
                    else
                    {
                        noResponsesExpected.Add(device);
                    }
                }

                // Devices not expected to answer are reset first; the responding devices are reset
                // only if every one of those resets succeeded.
                var success = true;
                foreach (var device in noResponsesExpected)
                {
                    var newSuccess = await tryResetIt(device).ConfigureAwait(false);
                    success &= newSuccess;
                }

                if (success)
                {
                    // Delays count down by 2 from (count - 1) * 2: with three devices they get 4,
                    // 2 and 0, so the first device reset receives the largest value. The results
                    // of these resets are not collected.
                    var delay = Math.Max((responsesExpected.Count - 1) * 2, 0);
                    foreach (var device in responsesExpected)
                    {
                        await tryResetDeviceWithDelay(device, delay).ConfigureAwait(false);
                        delay -= 2;
                    }
                }
            }
            else
            {
                // Non-repeater groups reset every non-coordinator in list order with no
                // staggering.
                foreach (var device in successTable.NonCoordinatorLinePoweredDevices)
                {
                    await tryResetIt(device).ConfigureAwait(false);
                }
            }

            if (isMigrationGroup)
            {
                await client.SetNetworkMode(RedboxNetworkMode.AccessPointRepeater).ConfigureAwait(false);
            }

            // The coordinator is reset last, and only when successTable reports all other devices
            // done; a failure is tracked and logged without rethrowing.
            if (!successTable.CompletedAllButGroupCoordinator) return;
            try
            {
                // The parameterless overload is given no device address; success is recorded
                // against GroupCoordinatorAddress.
                await client.RestoreFactorySettingsAsync().ConfigureAwait(false);
                successTable.MarkSuccessful(successTable.GroupCoordinatorAddress);
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to decommission GM", new Dictionary<string, string> { ["groupKey"] = groupKey });
                Log.Error($"Couldn't decommission group monitor: {ex}");
            }
        }

        public async Task QueryGroupAlignmentInformation(string groupKey, bool andSilentDiscovery, GenericProgressViewModel vm,
            Dictionary<string, PingResults> report, Func<RedboxBleClient, Device, DeviceId, Task<Device>> discoverMethod = null)
        {
            // The devices are copied into an array, so discovery and the cancellation handler work
            // on the same set.
            var linePoweredDevices = successTable.LinePoweredDevices.ToArray();
            await ExchangeWithMasterDevice(async client =>
            {
                if (discoverMethod == null)
                {
                    // Assigning the parameter here lets the wrapper below call the default
                    // discovery when the caller passed none.
                    discoverMethod = (fClient, fDevice, fDeviceId) => DiscoverGroupDeviceConfigurationAsync(fClient, fDevice, fDeviceId);
                }

                await client.DiscoverGroupDeviceConfigurationBatchedAsync(linePoweredDevices, discoverMethod: async (fClient, fDevice, fDeviceId) => {
                    try
                    {
                        var updatedDevice = await discoverMethod(fClient, fDevice, fDeviceId).ConfigureAwait(false);
                        return updatedDevice;
                    }
                    catch when (ZalviRenApp != Application.ZalviRenApp.Utility || RegionInfo.CurrentRegion.IsUnitedStates)
                    {
                        if (ZalviRenApp == Application.ZalviRenApp.Utility)
                        {
                            // Reaching this point as the Utility app means the region is the
                            // United States.
                            throw new UtilityButtonMapException(fDevice, true);
                        }

                        // Other apps convert the failure to UtilityButtonMapException only when
                        // the device firmware uses the utility scheme; otherwise the original
                        // exception is rethrown.
                        if (FirmwareVersionHelper.IsUtilitySchemeFirmware(fDevice.FirmwareVersion.ToComparableVersion()))
                        {
                            throw new UtilityButtonMapException(fDevice, false);
                        }

                        throw;
                    }
                }, updateProgress: vm).ConfigureAwait(false);
            }, taskCanceled =>
            {
                // On cancellation, each device name not yet in report gets a placeholder
                // PingResults with no payloads, so every device has an entry. Existing entries are
                // kept, and devices with the same name share one entry.
                foreach (var zoneFix in linePoweredDevices)
                {
                    var key = zoneFix.Name;
                    if (!report.ContainsKey(key))
                    {
                        report[key] = new PingResults(new List<PingPayload>(), 1,
                            false);
                    }
                }

                // No asynchronous work remains here, so a completed no-op task is returned.
                return TaskTools.NoOp();
            }).ConfigureAwait(false);
        }
    }
}
