/*
 * Saves a list of behaviors for one WRC group. The behaviors are turned into a settings overlay
 * for each device, each overlay is filled in from that device's existing settings, the overlays
 * are written over a BLE mesh proxy connection, and they are stored for the devices that took the
 * write. Save drives the sequence, WriteDeviceBehaviors opens the configurator connection, and
 * WriteDeviceSettingsAsync sends addresses, subscriptions and properties one device at a time. One
 * ProgressInfo per save collects successful and failed device IDs across all three methods, and
 * ReportProgress turns those sets into "saveBehaviors:progress" messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.WRC;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Nodes;
using BehaviorTransform = ZalviRen.Redbox.Application.Behaviors.WRC.BehaviorTransform;
using SettingsOverlay = ZalviRen.Redbox.Application.Behaviors.WRC.SettingsOverlay;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    /// <summary>
    /// Holds no per-save state of its own; each Save call builds a fresh ProgressInfo, so separate
    /// saves do not share progress sets.
    /// </summary>
    public class BehaviorsController : BaseController
    {
        public BehaviorsController(Application.App app) : base(app) { }

        /// <summary>
        /// Always ends by reporting a final status: Failed if an exception was caught or any device
        /// failed, otherwise Succeeded followed by the behavior response and a composition
        /// printout.
        /// </summary>
        public async Task Save(string groupId, List<Behavior> behaviors)
        {
            AppAnalytics.TrackWrcEvent(new Dictionary<string, string>()
            {
                { "groupId", groupId },
                { "behaviorsCount", behaviors.Count.ToString() }
            });

            // First throws if no group has this cloud ID, and ToDictionary throws on duplicate
            // device cloud IDs; both run before the try, so those exceptions reach the caller with
            // no progress report.
            var group = Models.WrcGroups.First(g => g.CloudId == groupId);
            var groupDevices = Models.WrcDevices.Where(d => d.GroupCloudId == group.CloudId).ToList().ToDictionary(d => d.CloudId);
            // An empty list only adds a log line; the transform and the write pass still run.
            if (!behaviors.Any())
            {
                Log.Info("Received empty behavior list, writing default behaviors");
            }
            // Starts true and is cleared only after the whole try body completes, so any caught
            // exception leaves it set and selects the failure branch below.
            var exceptionThrown = true;
            var progressInfo = new ProgressInfo(groupDevices.Count);
            try
            {
                // Indexing this result by device ID throws KeyNotFoundException if the transform
                // leaves out a group device; the general catch turns that into a failed save.
                var settingsOverlayByDevice = BehaviorTransform.Transform(behaviors, groupDevices);
                foreach (var device in groupDevices.Values)
                {
                    var deviceId = device.CloudId;
                    var settingsOverlay = settingsOverlayByDevice[deviceId];
                    // Example: if a device stores properties A and B and the overlay sets only B,
                    // the overlay keeps its own B and gains the stored A, so both the write pass
                    // and the stored settings see A.
                    foreach (var kvp in device.Settings.SettingsValue)
                    {
                        var property = kvp.Key;
                        var value = kvp.Value;
                        if (!settingsOverlay.SettingsValue.ContainsKey(property))
                        {
                            // fill in overlay with existing values so that any missing behavior properties are preserved
                            settingsOverlay.SettingsValue[property] = value;
                        }
                    }
                }
                // The write pass fills progressInfo; a device counts as written only if it lands
                // in SuccessfulDeviceIds.
                await WriteDeviceBehaviors(groupId, groupDevices, settingsOverlayByDevice, progressInfo).ConfigureAwait(false);
                // Any device not recorded as successful, whether it failed, was skipped by the
                // write pass or was never reached, is added to the failed set here, and only
                // devices outside that set get the overlay as their stored settings.
                foreach (var device in groupDevices.Values)
                {
                    var deviceId = device.CloudId;
                    if (!progressInfo.SuccessfulDeviceIds.Contains(deviceId))
                    {
                        progressInfo.FailedDeviceIds.Add(deviceId);
                    }
                    if (!progressInfo.FailedDeviceIds.Contains(deviceId))
                    {
                        device.Settings = settingsOverlayByDevice[deviceId];
                        // Validation is turned off for this update; an exception here leaves
                        // already updated devices as they are and sends the save to the failure
                        // branch.
                        await Models.WrcDevices.UpdateAsync(device, shouldValidate: false).ConfigureAwait(false);
                    }
                }

                exceptionThrown = false;
            }
            catch (ArgumentException e)
            {
                // ArgumentException is logged as a validation error and any other exception,
                // including ones rethrown from device writes, as critical; both are swallowed and
                // reported through progress instead of reaching the caller.
                Log.Error($"Behavior validation error: {e}");
                AppAnalytics.TrackException(e, "Behavior validation error");
            }
            catch (Exception e)
            {
                Log.Error($"Critical behavior error: {e}");
                AppAnalytics.TrackException(e, "Critical behavior error");
            }

            if (exceptionThrown)
            {
                // Devices written before the exception keep their success; every other device is
                // marked failed so the final counts cover the whole group.
                foreach (var device in groupDevices.Values)
                {
                    var deviceId = device.CloudId;
                    if (!progressInfo.SuccessfulDeviceIds.Contains(deviceId))
                    {
                        progressInfo.FailedDeviceIds.Add(deviceId);
                    }
                }
                // Any status other than InProgress is reported as 100 percent complete.
                ReportProgress(progressInfo, WrcTaskStatus.Failed);
            }
            else if (progressInfo.HasFailures)
            {
                ReportProgress(progressInfo, WrcTaskStatus.Failed);
            }
            else
            {
                ReportProgress(progressInfo, WrcTaskStatus.Succeeded);
                // Only a fully successful save sends the behavior response and prints the group
                // composition.
                RespondWithBehaviors(groupId, true);
                PrintGroupComposition();
            }
        }

        /// <summary>
        /// Runs the settings write through OnWrcConfigurator for the group. The second callback
        /// only raises a local flag; once the call returns, that flag marks every device not
        /// already successful as failed.
        /// </summary>
        private async Task WriteDeviceBehaviors(string groupId, Dictionary<string, WrcDevice> groupDevices, Dictionary<string, SettingsOverlay> settingsOverlayByDevice, ProgressInfo progressInfo)
        {
            // The group's smartphone unicast address is passed as the first address to every
            // client call in the write pass.
            var group = Models.WrcGroups.ById(groupId);
            var smartphoneDeviceAddress = group.SmartphoneUnicastAddress;
            var failed = false;
            await OnWrcConfigurator(group, async (client, configuratorAddress) =>
            {
                await WriteDeviceSettingsAsync(client, smartphoneDeviceAddress, groupDevices, settingsOverlayByDevice, progressInfo).ConfigureAwait(false);
            }, _ => { failed = true; return TaskTools.NoOp(); }, false).ConfigureAwait(false);
            if (failed)
            {
                foreach (var deviceId in groupDevices.Keys)
                {
                    if (!progressInfo.SuccessfulDeviceIds.Contains(deviceId))
                    {
                        progressInfo.FailedDeviceIds.Add(deviceId);
                    }
                }
            }
        }

        /// <summary>
        /// Writes each device that is not battery powered, in dictionary order, skipping any
        /// already marked failed. A BleMeshProxyException from one device stops the whole pass; any
        /// other exception propagates out of this method.
        /// </summary>
        private async Task WriteDeviceSettingsAsync(BleMeshProxyClient client, UnicastAddress smartphoneDeviceAddress, Dictionary<string, WrcDevice> zoneDevices, Dictionary<string, SettingsOverlay> settingsOverlayByDevice, ProgressInfo progressInfo)
        {
            // Writes one device's overlay. Any failure inside is tracked with the device ID, marks
            // the device failed and is rethrown, so the loop below decides whether to stop.
            Func<WrcDevice, SettingsOverlay, Task> writeSettings = async (device, settings) =>
            {
                try
                {
                    // The device's hex key, as bytes, is handed to the proxy link before any
                    // message for this device is sent.
                    var bytes = BitHelper.HexToBytes(device.DeviceKey);
                    client.BtLink.UpdateProxyLinkDeviceKey(bytes);
                    var deviceId = device.CloudId;
                    var primaryUnicastAddress = device.PrimaryUnicastAddress;
                    // Turns a false result from the client into InvalidOperationException, so one
                    // rejected write aborts the rest of this device.
                    Action<bool, string> throwIfFailed = (success, message) =>
                    {
                        if (!success)
                        {
                            throw new InvalidOperationException(message);
                        }
                    };
                    // Sends the overlay's value for one property; the indexer throws if neither
                    // the behaviors nor the existing settings supplied that property.
                    Func<Address, DeviceProperty, Task> setDeviceProperty = async (destination, property) =>
                    {
                        var success = await client.SetDeviceProperty(smartphoneDeviceAddress, destination, property, settings.SettingsValue[property]).ConfigureAwait(false);
                        throwIfFailed(success, "Failed to set property");
                    };
                    // Each failed call throws at once, so successful is still true before every &=
                    // and each check in effect tests only the call just made.
                    var successful = true;
                    // OCCUPANCY AND PHOTOCELL SENSORS

                    if (device.IsSensor)
                    {
                        var occupancySensorElementIndex = device.OccupancySensorElementIndex;
                        if (occupancySensorElementIndex.Value != null)
                        {
                            // An element address is the primary unicast index plus the element's
                            // key: a primary index of 16 with occupancy element key 2 gives
                            // address 18.
                            var sensorElementAddress = new UnicastAddress(primaryUnicastAddress.Index + occupancySensorElementIndex.Key);
                            // When the overlay broadcasts occupancy, only the first configured
                            // broadcast address is used; otherwise the broadcast address is set to
                            // unassigned.
                            if (settings.IsBroadcasting(BroadcastType.OccupiedUnoccupied))
                            {
                                var sensorBroadcastAddress = settings.BroadcastAddresses[BroadcastType.OccupiedUnoccupied].First().Value;
                                successful &= await
                                    client.SetSensorBroadcastAddress(smartphoneDeviceAddress, primaryUnicastAddress,
                                        sensorElementAddress, sensorBroadcastAddress).ConfigureAwait(false);
                                throwIfFailed(successful, "Failed to set occupancy sensor broadcast address");
                            }
                            else
                            {
                                successful &= await
                                    client.SetSensorBroadcastAddress(smartphoneDeviceAddress, primaryUnicastAddress,
                                        sensorElementAddress, Address.UnassignedAddress).ConfigureAwait(false);
                                throwIfFailed(successful, "Failed to clear occupancy sensor broadcast address");
                            }
                            // The two microphone properties go only to devices with a microphone;
                            // the unoccupancy check goes to every occupancy element.
                            if (device.HasMicrophone)
                            {
                                await setDeviceProperty(sensorElementAddress, DeviceProperty.IsAllJunctionsEnabled).ConfigureAwait(false);
                                await setDeviceProperty(sensorElementAddress, DeviceProperty.HasMicrophone).ConfigureAwait(false);
                            }
                            await setDeviceProperty(sensorElementAddress, DeviceProperty.IsUnoccupancyCheckEnabled).ConfigureAwait(false);
                        }
                        else
                        {
                            Log.Info($"Device {device.PrimaryUnicastAddress} has no occupancy element");
                        }

                        // Same pattern as occupancy, keyed on the Light broadcast type, with no
                        // properties written afterwards.
                        var photocellSensorElementIndex = device.PhotocellSensorElementIndex;
                        if (photocellSensorElementIndex.Value != null)
                        {
                            var sensorElementAddress = new UnicastAddress(primaryUnicastAddress.Index + photocellSensorElementIndex.Key);

                            if (settings.IsBroadcasting(BroadcastType.Light))
                            {
                                var sensorBroadcastAddress = settings.BroadcastAddresses[BroadcastType.Light].First().Value;
                                successful &= await
                                    client.SetSensorBroadcastAddress(smartphoneDeviceAddress, primaryUnicastAddress,
                                        sensorElementAddress, sensorBroadcastAddress).ConfigureAwait(false);
                                throwIfFailed(successful, "Failed to set photocell sensor broadcast address");
                            }
                            else
                            {
                                successful &= await
                                    client.SetSensorBroadcastAddress(smartphoneDeviceAddress, primaryUnicastAddress,
                                        sensorElementAddress, Address.UnassignedAddress).ConfigureAwait(false);
                                throwIfFailed(successful, "Failed to clear photocell sensor broadcast address");
                            }
                        }
                        else
                        {
                            Log.Info($"Device {device.PrimaryUnicastAddress} has no photocell element");
                        }
                    }
                    if (device.IsOutput)
                    {
                        var outputElementIndex = device.OutputElementIndex;
                        if (outputElementIndex.Value != null)
                        {
                            // Output element address; the tracking element is taken as the next
                            // address, so key 1 on primary index 16 gives 17 and 18.
                            var sensorElementAddress = new UnicastAddress(primaryUnicastAddress.Index + outputElementIndex.Key);
                            var outputTrackingSensorElementAddress =
                                new UnicastAddress(primaryUnicastAddress.Index + outputElementIndex.Key + 1);

                            // Group on/off tracking addresses go in the first list; occupancy and
                            // light tracking addresses are merged into the second, in that order.
                            var trackingSensorBroadcastAddressList = new List<Address>();
                            var trackingSensorOrLightDetectionAddressList = new List<Address>();

                            if (settings.IsTracking(BroadcastType.GroupOnOff))
                            {
                                trackingSensorBroadcastAddressList.AddRange(
                                    settings.TrackingAddresses[BroadcastType.GroupOnOff]
                                        .Select(adr => (Address)adr).ToList());
                            }
                            if (settings.IsTracking(BroadcastType.OccupiedUnoccupied))
                            {
                                trackingSensorOrLightDetectionAddressList.AddRange(
                                    settings.TrackingAddresses[BroadcastType.OccupiedUnoccupied]
                                        .Select(adr => (Address)adr).ToList());
                            }
                            if (settings.IsTracking(BroadcastType.Light))
                            {
                                trackingSensorOrLightDetectionAddressList.AddRange(
                                    settings.TrackingAddresses[BroadcastType.Light]
                                        .Select(adr => (Address)adr).ToList());
                            }
                            
                            // Both lists are sent even when empty.
                            await client.SetSubscriptions(smartphoneDeviceAddress, primaryUnicastAddress,
                                sensorElementAddress, trackingSensorBroadcastAddressList,
                                trackingSensorOrLightDetectionAddressList).ConfigureAwait(false);

                            // Properties are split between the output element and the tracking
                            // element; the first rejected write throws, so the properties after it
                            // are not sent.
                            await setDeviceProperty(sensorElementAddress, DeviceProperty.JoinOccupancyGroup).ConfigureAwait(false);
                            await setDeviceProperty(sensorElementAddress, DeviceProperty.JoinVacancyGroup).ConfigureAwait(false);
                            await setDeviceProperty(outputTrackingSensorElementAddress, DeviceProperty.TrackingJoinVacancyGroup).ConfigureAwait(false);
                            await setDeviceProperty(outputTrackingSensorElementAddress, DeviceProperty.TrackingJoinOccupancyGroup).ConfigureAwait(false);
                            await setDeviceProperty(outputTrackingSensorElementAddress, DeviceProperty.TrackingHasMicrophone).ConfigureAwait(false);
                            await setDeviceProperty(sensorElementAddress, DeviceProperty.IsAmbientLightEnabled).ConfigureAwait(false);
                            await setDeviceProperty(sensorElementAddress, DeviceProperty.IsTimerEnabled).ConfigureAwait(false);
                            await setDeviceProperty(sensorElementAddress, DeviceProperty.IsDetectionEnabled).ConfigureAwait(false);
                            await setDeviceProperty(outputTrackingSensorElementAddress, DeviceProperty.IsImInUseBlinkBroadcastEnabled).ConfigureAwait(false);
                            await setDeviceProperty(sensorElementAddress, DeviceProperty.IsDaylightEnabled).ConfigureAwait(false);
                        }
                        else
                        {
                            Log.Info($"Device {device.PrimaryUnicastAddress} has no output element");
                        }
                    }

                    // SWITCHES
                    if (device.IsSwitch)
                    {
                        // Only the first switch element is configured; First throws for a switch
                        // with no elements, and the catch below records that as a failure for this
                        // device.
                        var switchElement = device.SwitchElementsByIndex.First();
                        if (switchElement.Value != null)
                        {
                            var sensorElementAddress = new UnicastAddress(primaryUnicastAddress.Index + switchElement.Key);

                            // Uses the first group on/off broadcast address, or sets the address
                            // to unassigned when the overlay does not broadcast on/off.
                            if (settings.IsBroadcasting(BroadcastType.GroupOnOff))
                            {
                                var sensorBroadcastAddress = settings.BroadcastAddresses[BroadcastType.GroupOnOff].First().Value;
                                successful &= await
                                    client.SetSwitchBroadcastAddress(smartphoneDeviceAddress, primaryUnicastAddress,
                                        sensorElementAddress, sensorBroadcastAddress).ConfigureAwait(false);
                                throwIfFailed(successful, "Failed to set switch broadcast address");
                            }
                            else
                            {
                                successful &= await
                                    client.SetSwitchBroadcastAddress(smartphoneDeviceAddress, primaryUnicastAddress,
                                        sensorElementAddress, Address.UnassignedAddress).ConfigureAwait(false);
                                throwIfFailed(successful, "Failed to clear switch broadcast address");
                            }
                        }
                        else
                        {
                            Log.Info($"Device {device.PrimaryUnicastAddress} has no switch element");
                        }
                    }
                }
                catch (Exception e)
                {
                    AppAnalytics.TrackException(e, "Failed to write device behavior settings", new Dictionary<string, string>(){
                        { "deviceId", device.CloudId },
                    });
                    // The loop's catch may add this ID again; the set ignores the duplicate.
                    progressInfo.FailedDeviceIds.Add(device.CloudId);
                    throw;
                }
            };

            // Battery-powered devices are never written in this pass and so never enter the
            // successful set.
            var nonBatteryPoweredDevices = zoneDevices.Where(f => !f.Value.IsBatteryPowered);
            foreach (var kvp in nonBatteryPoweredDevices)
            {
                var device = kvp.Value;
                var deviceId = device.CloudId;
                var primaryUnicastAddress = device.PrimaryUnicastAddress;

                var settingsOverlay = settingsOverlayByDevice[deviceId];

                // A device already in the failed set is not written again.
                if (!progressInfo.FailedDeviceIds.Contains(deviceId))
                {
                    try
                    {
                        await writeSettings(device, settingsOverlay).ConfigureAwait(false);
                        progressInfo.SuccessfulDeviceIds.Add(deviceId);
                    }
                    catch (BleMeshProxyException e)
                    {
                        progressInfo.FailedDeviceIds.Add(deviceId);
                        Log.Error(e.ToString());
                        // Returns instead of continuing, so devices after this one are neither
                        // written nor recorded in either set.
                        return;
                    }
                    // Progress is reported only after a successful device; a failure shows up in
                    // the next or final report.
                    ReportProgress(progressInfo, WrcTaskStatus.InProgress);
                }
            }
        }

        /// <summary>
        /// The completed count is the union of both sets, so a device in both counts once. For
        /// InProgress, integer division gives the percentage, e.g. 3 of 7 devices gives 300 / 7 =
        /// 42. InProgress is reported only from the write loop, which needs at least one device, so
        /// DeviceCount is not zero there.
        /// </summary>
        private void ReportProgress(ProgressInfo progressInfo, WrcTaskStatus status)
        {
            var completedCount = progressInfo.SuccessfulDeviceIds.Union(progressInfo.FailedDeviceIds).Count();
            var percentComplete = status == WrcTaskStatus.InProgress ? completedCount * 100 / progressInfo.DeviceCount : 100;
            var counts = new { DeviceCount = progressInfo.DeviceCount, FailedCount = progressInfo.FailedDeviceIds.Count };
            var info = new { Completion = percentComplete, Status = status, Counts = counts };

            Respond("saveBehaviors:progress", new List<object>() { info });
        }

        /// <summary>
        /// Shared by Save and both write methods during one save. HasFailures turns true as soon as
        /// one device is in the failed set, and the two sets may overlap.
        /// </summary>
        private class ProgressInfo
        {
            public int DeviceCount { get; private set; }
            public bool HasFailures
            {
                get
                {
                    return FailedDeviceIds.Count > 0;
                }
            }
            public readonly HashSet<string> SuccessfulDeviceIds = new HashSet<string>();
            public readonly HashSet<string> FailedDeviceIds = new HashSet<string>();

            public ProgressInfo(int deviceCount)
            {
                DeviceCount = deviceCount;
            }
        }

        private static readonly ILog Log = LogProvider.For<BehaviorsController>();
    }
}
