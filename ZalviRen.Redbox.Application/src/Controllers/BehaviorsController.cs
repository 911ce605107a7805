/*
 * Saves lighting behaviors to a group of devices over Bluetooth and reports progress to the caller
 * through a view model. Save checks the group's devices and connects to a group monitor or a
 * commissioned line-powered device. It then turns the behaviors into per-device settings,
 * trigger-effect overlays and preset scene tokens, reconnects, and hands them to
 * WriteDeviceBehaviors. That method writes each device's settings, then the group table, then, for
 * networked groups, the edge-device upload, inside a single connection. Progress and failures are
 * gathered in the shared _behaviorViewModel field, and Save reads them afterwards to decide which
 * devices to mark commissioned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.TriggerEffect;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;
using nLaApiVersion = ZalviRen.Redbox.Application.Enums.AirApiVersion;

namespace ZalviRen.Redbox.Application.Controllers
{
    /// <summary>
    /// Controller behind the behaviors screen; every outcome of a save is reported back through
    /// Respond and the progress view model rather than through return values.
    /// </summary>
    public class BehaviorsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<BehaviorsController>();

        /// <summary>
        /// Set by each Save call and used by every other method here, including the SettingsChanged
        /// handler, so those members depend on a save being under way.
        /// </summary>
        private BehaviorViewModel _behaviorViewModel;
        /// <summary>
        /// Static, so it is shared by all controller instances: CancelSearchAndProgressBars sets it
        /// and Save clears it just before waiting for the group monitor.
        /// </summary>
        private static bool _cancelProgressBars;

        public BehaviorsController(App app) : base(app)
        {
            SettingsChanged += NotifySettingsChanged;
        }

        /// <summary>
        /// Sends one analytics event per parameter set of each behavior, named by behavior type.
        /// Controller/output behaviors produce separate ControllerSettings and OutputSettings
        /// events, and individual behaviors produce Settings events. An unknown type is reported as
        /// an error, but its events are still sent with an empty prefix, such as "/Settings".
        /// </summary>
        private void TrackBehaviorSettings(List<Behavior> behaviors)
        {
            Dictionary<string, string> noProperties = new Dictionary<string, string>();
            foreach (Behavior behavior in behaviors)
            {
                // Any behavior that is not a ControllerAndOutputBehavior is handled as an
                // IndividuallyControlledBehavior.
                if (behavior is ControllerAndOutputBehavior outputBehavior)
                {
                    var (triggerParameters, outputParameters) = outputBehavior.GetBehaviorValuesByZoneType();

                    string prefix = string.Empty;
                    switch (outputBehavior.Type)
                    {
                        case Behaviors.BehaviorType.BroadcastOccupancy:
                            prefix = "BroadcastOccupancy";
                            break;
                        case Behaviors.BehaviorType.BroadcastDaylighting:
                            prefix = "BroadcastDaylighting";
                            break;
                        case Behaviors.BehaviorType.SwitchControl:
                            prefix = "SwitchControl";
                            break;
                        case Behaviors.BehaviorType.PresetScene:
                            prefix = "PresetScene";
                            break;
                        default:
                            AppAnalytics.TrackError("ControllerOutputBehaviorType", $"Unknown controller/output behavior type {(int) outputBehavior.Type}", noProperties);
                            break;
                    }

                    foreach (var triggerParameter in triggerParameters)
                    {
                        AppAnalytics.TrackCustomEvent($"{prefix}/ControllerSettings", triggerParameter);
                    }

                    foreach (var outputParameter in outputParameters)
                    {
                        AppAnalytics.TrackCustomEvent($"{prefix}/OutputSettings", outputParameter);
                    }
                }
                else
                {
                    var individualBehavior = behavior as IndividuallyControlledBehavior;
                    var propertiesByZoneBehavior = individualBehavior.GetBehaviorValues();
                    string prefix = string.Empty;
                    switch (individualBehavior.Type)
                    {
                        case Behaviors.BehaviorType.IndividualDaylighting:
                            prefix = "IndividualDaylighting";
                            break;
                        case Behaviors.BehaviorType.IndividualOccupancy:
                            prefix = "IndividualOccupancy";
                            break;
                        default:
                            AppAnalytics.TrackError("IndividualBehaviorType", $"Unknown individual behavior type", noProperties);
                            break;
                    }

                    // One event is sent for each entry that GetBehaviorValues returns, so a
                    // behavior covering three zones gives three Settings events.
                    foreach (var propertiesByZone in propertiesByZoneBehavior)
                    {
                        AppAnalytics.TrackCustomEvent($"{prefix}/Settings", propertiesByZone);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole save: validation, connection, transformation, a second connection, the
        /// write, and then commissioning state. It returns early, sending no behaviors back, when a
        /// device is too old, when the group is uncommissioned and no group monitor was requested,
        /// or when no device can be reached. Behaviors are sent back to the requester only when
        /// every step succeeds.
        /// </summary>
        public async Task Save(string groupKey, List<Behavior> behaviors, List<string> previouslySuccessfulDevices,
            bool connectToGroupMonitor, string intentForTryAnyDevice, string standardBehaviorName)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                    {"groupKey", groupKey},
                    {"behaviorsCount", behaviors.Count.ToString()},
                    {"previouslySuccessfulDevicesCount", previouslySuccessfulDevices.Count.ToString()},
                    {"connectToGroupMonitor", connectToGroupMonitor.ToString()},
                    {"intentForTryAnyDevice", intentForTryAnyDevice},
                    {"standardBehavior", string.IsNullOrWhiteSpace(standardBehaviorName) ? "" : standardBehaviorName}
            });

            // First throws if no group has this cloud id. The device list is taken from all of
            // Models.Devices, not filtered by group.
            Group currentGroup = Models.Groups.First(g => g.CloudId == groupKey);
            var allDevicesInGroup = Models.Devices.ToList();
            // ToDictionary throws if two devices share a CloudId.
            var groupDevices = allDevicesInGroup.ToDictionary(d => d.CloudId);

            // Any device at API version V1 or older stops the whole save before a connection is
            // attempted.
            if (groupDevices.Values.Any(d => d.nLaApiVersion <= nLaApiVersion.V1))
            {
                RespondWithError(AppResources.DeviceRequiresUpdate);
                return;
            }

            DebugPrintDeviceList();

            // An empty list is not rejected; the transforms below still run and produce the
            // settings that get written.
            if (!behaviors.Any())
            {
                Log.Info("Received empty behavior list, writing default behaviors");
            }

            var lightSensors = allDevicesInGroup.Count(d => d.IsLinePowered);
            // Battery devices count only if they have an occupancy sensor or a photocell, which
            // matches the battery loop in WriteDeviceSettingsAsync.
            var batterySensors = groupDevices.Where(d => !d.Value.IsLinePowered && (d.Value.HasOccupancySensor || d.Value.HasPhotocell)).ToDictionary(d => d.Key, d => d.Value);
            // The view model is disposed when Save ends, but the field keeps pointing at it until
            // the next Save.
            using (_behaviorViewModel = new BehaviorViewModel(currentGroup, lightSensors, ReportProgress, batterySensors.Count))
            {
                var gmAddress = GetGroupMonitorAddress(groupKey);
                var lineDevicesExist = allDevicesInGroup.Any(d => d.IsLinePowered && d.IsCommissioned);
                // A group with no commissioned line-powered device can only be reached through its
                // group monitor, so saving without one is abandoned.
                if (!lineDevicesExist && !connectToGroupMonitor)
                {
                    Log.Info($"Save cancelled: must connect to GM if the group hasn't been commissioned");
                    return;
                }
                
                // The group monitor address is waited for only when no line device is commissioned
                // yet; otherwise null is passed, and presumably any grouped device will do.
                var gmToWaitFor = lineDevicesExist ? null : gmAddress;
                RedboxDevice gc;
                if (connectToGroupMonitor)
                {
                    _cancelProgressBars = false;
                    gc = await WaitForGroupMaster(groupKey, false, gmToWaitFor, connectToGroupMonitor, intentForTryAnyDevice).ConfigureAwait(false);
                }
                else
                {
                    gc = await WaitForGroupedLinePoweredDevice(groupKey).ConfigureAwait(false);
                }

                // No connection means nothing was written: progress ends at zero, every
                // line-powered device is marked failed, and the group table step is shown as
                // skipped.
                if (gc == null)
                {
                    // A user cancellation while waiting for the group monitor ends quietly, with
                    // no failures reported.
                    if (_cancelProgressBars && connectToGroupMonitor)
                    {
                        _behaviorViewModel.DisconnectAll();
                        return;
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(50)).ConfigureAwait(false);
                    _behaviorViewModel.SaveSettings.SetProgress(0); // ending at zero due to no devices being saved
                    await Task.Delay(TimeSpan.FromMilliseconds(50)).ConfigureAwait(false);

                    foreach(var d in allDevicesInGroup)
                    {
                        if (d.IsLinePowered)
                        {
                            _behaviorViewModel.AddFailedDevice(d.CloudId);
                        }
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(50)).ConfigureAwait(false);
                    _behaviorViewModel.SaveGroupTable.Finish(ProgressState.Skipped);
                    return;
                }

                // Rediscovery may change the device records, so groupDevices is rebuilt from
                // Models.Devices before the transforms read it.
                await RediscoverDeviceConfigurationIfChanged(groupKey, gc).ConfigureAwait(false);

                groupDevices = Models.Devices.ToDictionary(d => d.CloudId);
                // The settings overlays and trigger-effect overlays are both keyed by device
                // CloudId; WriteDeviceSettingsAsync looks them up by that key.
                var settingsOverlaysByDevice = BehaviorTransform.Transform(behaviors, groupDevices);

                var teOverlaysByDevice = TriggerEffectTransform.GenerateTriggerEffectOverlays(behaviors, groupDevices, Models.ReservedAddressStart);

                // If even one device with a literal output lacks SupportsScenePhase2, preset scene
                // tokens are dropped for the whole group, not only for that device.
                var batteryDeviceSettingsMissing = groupDevices.Where(d => d.Value.HasLiteralOutput).Any(d => !d.Value.SupportsScenePhase2);
                var presetSceneTokensByDevice = batteryDeviceSettingsMissing ? new Dictionary<string, List<PresetSceneToken>>() : PresetSceneTransform.GetPresetSceneTokens(behaviors);

                // These two calls fold the overlays into each device's settings payloads, which
                // WriteDeviceSettingsAsync later compares and writes.
                BehaviorTransform.ProjectOverlayOntoSettingsByPayloads(settingsOverlaysByDevice, groupDevices, true);
                BehaviorTransform.ApplyTriggerEffectOverlay(teOverlaysByDevice, groupDevices);

                await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);

                // The device is looked up again after the transforms and the group update, using
                // the same rule as the first connection.
                if (connectToGroupMonitor)
                {
                    gc = await WaitForGroupMaster(groupKey, false, gmToWaitFor, connectToGroupMonitor, intentForTryAnyDevice).ConfigureAwait(false);
                }
                else
                {
                    gc = await WaitForGroupedLinePoweredDevice(groupKey).ConfigureAwait(false);
                }

                if (gc != null)
                {
                    await WriteDeviceBehaviors(gc, groupKey, groupDevices, teOverlaysByDevice,
                    presetSceneTokensByDevice, gmAddress).ConfigureAwait(false);

                    // Commissioning state is saved only when no battery device failed and the
                    // battery step was not marked failed. A wakeup failure in WriteDeviceBehaviors
                    // sets that failed status.
                    if (!_behaviorViewModel.HasBatteryFailures() && _behaviorViewModel.SaveBatteryPoweredSettings.Status != ProgressState.Failed)
                    {
                        // Reloaded because WriteDeviceBehaviors may have set CoordinatorId on the
                        // stored group.
                        currentGroup = Models.Groups.First(g => g.CloudId == groupKey);
                        foreach (var device in groupDevices.Values)
                        {
                            if (!_behaviorViewModel.DeviceHasFailures(device.CloudId))
                            {
                                device.IsCommissioned = true;
                                // With no coordinator recorded, each device keeps its existing
                                // IsGroupMaster value.
                                if (currentGroup.CoordinatorId != null)
                                {
                                    device.IsGroupMaster = device.CloudId == currentGroup.CoordinatorId;
                                }

                                await Models.Devices.UpdateAsync(device, false).ConfigureAwait(false);
                            }
                        }

                        await Models.Devices.SyncAsync().ConfigureAwait(false);

                        // Unlike the check above, this one covers line-powered and group-table
                        // failures as well.
                        if (!_behaviorViewModel.HasFailures())
                        {
                            TrackBehaviorSettings(behaviors);
                            await ClearLegacySettings(allDevicesInGroup).ConfigureAwait(false);
                            // Requesting user gets updated behaviors only when all changes
                            // succeed; legacy settings are cleared only in this case too.
                            RespondWithBehaviors(groupKey, true); // requesting user gets updated behaviors only when all changes succeeds
                            currentGroup = Models.Groups.First(g => g.CloudId == groupKey);
                            await Models.Groups.UpdateAsync(currentGroup, false).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the shared cancel flag before cancelling, so a Save waiting for the group monitor
        /// sees the cancellation. Guid.Parse throws on an id that is not a GUID.
        /// </summary>
        public async Task CancelSearchAndProgressBars(string cancellationId)
        {
            _cancelProgressBars = true;
            await App.CancelTaskAndWait(Guid.Parse(cancellationId)).ConfigureAwait(false);
            Respond("accessPoints:searchCanceledByUser", new { cancellationId });
        }

        /// <summary>
        /// Passed to the view model as its progress callback; each call pushes the whole view model
        /// to the client.
        /// </summary>
        private void ReportProgress(BehaviorViewModel vm)
        {
            Respond("behaviors:progressSaving", vm);
        }

        /// <summary>
        /// Writes settings to every line-powered device, then every battery sensor, in order of
        /// distance from the group monitor. If line devices failed, it may retry them through
        /// repeaters, and then records each outcome in the view model. Only
        /// NoPacketResponseReceivedException is caught for each device; any other exception ends
        /// the whole write. It throws at the end if any battery device failed, which
        /// WriteDeviceBehaviors catches.
        /// </summary>
        private async Task WriteDeviceSettingsAsync(RedboxBleClient client, NetworkAddress connectedAddress,
            Dictionary<string, Device> zoneDevices, Dictionary<string, TriggerEffectsOverlay> deviceTeOverlays,
            Dictionary<string, List<PresetSceneToken>> devicePresetSceneTokens, NetworkAddress groupMonitorAddress)
        {
            var devices = ControllersHelper.DevicesSortedByDistanceFromAddress(zoneDevices.Values.ToList(), groupMonitorAddress);

            // The local function shadows the outer method by name, so the calls below with three
            // arguments, and the delegate given to RepeaterSearch, use this one. It reads the
            // device's current payload CRCs and writes each settings block only when the matching
            // mismatch check says so.
            async Task WriteDeviceSettingsAsync(RedboxBleClient currentClient, Device device, DeviceId deviceId)
            {
                var deviceKey = device.CloudId;

                // Stays null for battery devices, and for line devices whose CRC read timed out;
                // the mismatch checks are then given null.
                PayloadsCrcPayload deviceSettings = null;
                if (device.IsLinePowered)
                {
                    try
                    {
                        deviceSettings = await client.GetPayloadsCRC(deviceId).ConfigureAwait(false);
                    }
                    catch (NoPacketResponseReceivedException)
                    {
                        // read device state failure is non-fatal, we'll just attempt to overwrite existing device settings wholesale
                    }
                }

                // Every local setting is sent, one attempt each, once any of them mismatches.
                if (device.AirLocalSettings.Any() && DeviceAirLocalSettingsMismatch(device, deviceSettings))
                {
                    for (var i = 0; i < device.AirLocalSettings.Count(); i++)
                    {
                        await currentClient.WriteAirLocalSettingsAsync(deviceId, device.AirLocalSettings[i],
                            SensorNetRequestOptions.AttemptOnce).ConfigureAwait(false);
                    }
                }

                // only write the trigger effect if the device supports it
                if (deviceTeOverlays.ContainsKey(deviceKey))
                {
                    // The overlay is turned into a payload twice: once to compare and once to
                    // write.
                    if (DeviceTriggerEffectMismatch(deviceTeOverlays[deviceKey].ToPayload(), deviceSettings))
                    {
                        var el = deviceTeOverlays[deviceKey].ToPayload();
                        await currentClient.WriteCompleteTriggerEffect(deviceId, el).ConfigureAwait(false);
                    } 
                }

                // Incoming tokens replace existing ones with the same preset number or are
                // appended. For example, existing presets 1 and 3 with incoming 3 and 5 give a
                // sorted list 1, 3 (new), 5. The mismatch check uses that merged list, but only
                // the incoming 3 and 5 are written.
                if (devicePresetSceneTokens.ContainsKey(deviceKey))
                {
                    List<PresetSceneToken> incomingDevicePresetSceneTokens = devicePresetSceneTokens[deviceKey];
                    List<PresetSceneToken> existingDevicePresetSceneTokens = device.PresetSceneTokens.ToList();
                    foreach (PresetSceneToken devicePresetSceneToken in incomingDevicePresetSceneTokens)
                    {
                        int existingIndex = existingDevicePresetSceneTokens.FindIndex(t => t.PresetNumber == devicePresetSceneToken.PresetNumber);

                        if(existingIndex == -1)
                        {
                            existingDevicePresetSceneTokens.Add(devicePresetSceneToken);
                        } else
                        {
                            existingDevicePresetSceneTokens[existingIndex] = devicePresetSceneToken;
                        }
                    }

                    var sortedTokens = existingDevicePresetSceneTokens.OrderBy(pst => pst.PresetNumber).ToList();
                    if (DeviceAirScenesMismatch(sortedTokens, deviceSettings))
                    {
                        // The device's stored token list is replaced with the merged list only
                        // when the write reports success.
                        var writtenPresetSceneTokens = await currentClient.WritePresetSceneTokens(deviceId, incomingDevicePresetSceneTokens).ConfigureAwait(false);
                        if (writtenPresetSceneTokens)
                        {
                            device.PresetSceneTokens = sortedTokens;
                        }
                    }
                }

                if (DeviceDefaultSettingsMismatch(device, deviceSettings))
                {
                    await currentClient.WriteDefaultSettingsAsync(deviceId, device.DefaultSettingsPayload, withDefaults: true).ConfigureAwait(false);
                }

                // Master settings are written only when the default settings format says it has
                // them.
                if (device.DefaultSettingsPayload.SettingFormatKey.HasMasterSettings && DeviceMasterSettingsMismatch(device, deviceSettings))
                {
                    await currentClient.WriteMasterSettingsAsync(deviceId, device.MasterSettingsPayload).ConfigureAwait(false);
                }
            }

            // Battery devices that succeed are also added to successfulLineDevices, so that list
            // holds both kinds; lineDeviceKeys tells them apart later.
            var successfulLineDevices = new List<Device>();
            var skippedLineDevices = new List<Device>();
            var failedLineDevices = new List<Device>();
            var unreachedLineDevices = new List<Device>();
            var lightSensors = devices.Where(d => d.IsLinePowered).ToList();

            foreach (var device in lightSensors)
            {
                var deviceKey = device.CloudId;
                // The device the client is connected to is addressed by the special connected id
                // rather than by its network address.
                var deviceId = device.NetworkAddress == connectedAddress ? DeviceId.RedboxConnectedId : device.NetworkAddress.ToDeviceId();

                // Devices already failed earlier in the save, for example during rediscovery, are
                // not written to. They are still put in the unreached list, so the repeater search
                // can try them.
                if (_behaviorViewModel.DeviceHasFailures(deviceKey))
                {
                    skippedLineDevices.Add(device);
                    unreachedLineDevices.Add(device);
                    continue;
                }

                try
                {
                    await WriteDeviceSettingsAsync(client, device, deviceId).ConfigureAwait(false);
                    _behaviorViewModel.AddSuccessfulDevice(deviceKey);
                    successfulLineDevices.Add(device);
                }
                catch (NoPacketResponseReceivedException e)
                {
                    AppAnalytics.TrackException(e, "Failed to write settings", new Dictionary<string, string>
                            {
                                { "deviceId", deviceKey }
                            });
                    failedLineDevices.Add(device);
                    unreachedLineDevices.Add(device);
                    Log.Error(e.ToString());
                }
            }

            // Only battery devices with an occupancy sensor or photocell are written; other
            // battery devices get no settings here.
            var batterySensors = devices.Where(d => !d.IsLinePowered && (d.HasOccupancySensor || d.HasPhotocell));

            foreach (var device in batterySensors)
            {
                var deviceKey = device.CloudId;
                var deviceId = device.NetworkAddress.ToDeviceId();

                try
                {
                    await WriteDeviceSettingsAsync(client, device, deviceId).ConfigureAwait(false);
                    _behaviorViewModel.AddSuccessfulBatteryPoweredDevice(deviceKey);
                    successfulLineDevices.Add(device);
                }
                catch (NoPacketResponseReceivedException e)
                {
                    AppAnalytics.TrackException(e, "Failed to write battery powered device settings", new Dictionary<string, string>
                    {
                        { "deviceId", deviceKey }
                    });
                    // Battery failures are not added to the unreached list, so they are reported
                    // failed from failedLineDevices and never retried through repeaters.
                    failedLineDevices.Add(device);
                    Log.Error(e.ToString());
                }
            }

            Log.Info($"Skipped devices due to failed rediscovery: {skippedLineDevices.Count}");
            foreach (var d in skippedLineDevices)
            {
                Log.Info($"   Skipped {d.NetworkAddress}");
            }

            Log.Info($"Successful devices: {successfulLineDevices.Count}");
            foreach (var d in successfulLineDevices)
            {
                Log.Info($"   Settings saved to {d.NetworkAddress} - {(d.IsLinePowered ? "line-powered" : "battery")}");
            }

            Log.Info($"Failed devices: {failedLineDevices.Count}");
            foreach (var d in failedLineDevices)
            {
                Log.Info($"   Failed to save settings to {d.NetworkAddress} - {(d.IsLinePowered ? "line-powered" : "battery")}");
            }

            // Counts both skipped and failed line devices, since both are in the unreached list.
            var failedDeviceCount = unreachedLineDevices.Count;
            var lineDeviceKeys = lightSensors.Select(d => d.CloudId).ToList();
            var groupMonitorSucceeded = successfulLineDevices.Exists(d => d.NetworkAddress == groupMonitorAddress);
            // Evaluates to true when there are no line-powered devices.
            var allGen5 = lightSensors.All(d => d.nLaApiVersion >= nLaApiVersion.V7);

            // The repeater search runs only if some line device was unreached, the group monitor
            // itself took its settings, and every line device is at API V7 or newer.
            if (failedDeviceCount > 0 && groupMonitorSucceeded && allGen5)
            {
                // if devices failed and the group monitor was written successfully
                // start the intra-group repeater search process
                Log.Info("Starting intra-group repeater search process");

                // Receives the local write function together with the successful and unreached
                // lists, so it can write through devices that were reached.
                await ControllersHelper.RepeaterSearch(client, WriteDeviceSettingsAsync, groupMonitorAddress, successfulLineDevices, unreachedLineDevices, devices.Select(d => d.CloudId).ToList()).ConfigureAwait(false);

                // Devices still in the unreached list after the search are reported failed. In
                // this branch, battery failures, recorded only in failedLineDevices, are reported
                // after this loop.
                foreach (var failedDevice in unreachedLineDevices)
                {
                    var failedDeviceKey = failedDevice.CloudId;

                    if (lineDeviceKeys.Contains(failedDeviceKey))
                    {
                        _behaviorViewModel.AddFailedDevice(failedDeviceKey);
                    }
                    else
                    {
                        _behaviorViewModel.AddFailedBatteryPoweredDevice(failedDeviceKey);
                    }
                }

                // Battery failures, which are never in the unreached list, are reported here so
                // they are not lost in this branch.
                foreach (var failedDevice in failedLineDevices.Where(d => !lineDeviceKeys.Contains(d.CloudId)))
                {
                    _behaviorViewModel.AddFailedBatteryPoweredDevice(failedDevice.CloudId);
                }
            }
            else
            {
                // Without a repeater search, skipped devices are not reported again here;
                // DeviceHasFailures already showed them as failed.
                foreach (var failedDevice in failedLineDevices)
                {
                    var failedDeviceKey = failedDevice.CloudId;

                    if (lineDeviceKeys.Contains(failedDeviceKey))
                    {
                        _behaviorViewModel.AddFailedDevice(failedDeviceKey);
                    }
                    else
                    {
                        _behaviorViewModel.AddFailedBatteryPoweredDevice(failedDeviceKey);
                    }
                }
            }

            // clear local address
            foreach (var successfulDevice in successfulLineDevices)
            {
                // The repeater search may have added devices to successfulLineDevices, so line
                // devices are reported successful again here.
                var deviceKey = successfulDevice.CloudId;
                if (lineDeviceKeys.Contains(deviceKey))
                {
                    _behaviorViewModel.AddSuccessfulDevice(deviceKey);
                    // Only devices that are not networked and at API V4 or newer have their nECY-D
                    // address reset to the default; a timeout only logs a warning.
                    if(!successfulDevice.IsNetworked && successfulDevice.nLaApiVersion >= nLaApiVersion.V4) {
                        var localAddress = successfulDevice.NetworkAddress;
                        try
                        {
                            await client.SetnEcydAddressAsync(localAddress.ToDeviceId(), NetworkAddress.Default).ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException)
                        {
                            Log.Warn($"Failed to clear nECY-D address for {localAddress}");
                        }
                    }
                }
                else
                {

                    _behaviorViewModel.AddSuccessfulBatteryPoweredDevice(deviceKey);
                }
            }

            // Raised after all reporting is done, so it signals battery failure to the caller
            // without hiding the results already recorded.
            if(_behaviorViewModel.HasBatteryFailures()) {
                throw new NoPacketResponseReceivedException("Failed to write settings to battery-operated sensors");
            }

        }

        /// <summary>
        /// Clears legacy settings on every device that has them and saves those devices in one
        /// batch update; with none, nothing is written.
        /// </summary>
        private async Task ClearLegacySettings(IEnumerable<Device> devices)
        {
            List<Device> devicesToSave = devices.Where(d => d.HasLegacySettings).ToList();
            if (devicesToSave.Count == 0)
            {
                return;
            }

            foreach (Device device in devicesToSave)
            {
                device.ClearLegacySettings();
            }

            await Models.Devices.UpdateAsync(devicesToSave, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps settings-change events from the base controller onto the detect-settings step. With
        /// no device key while in progress, the step starts; a succeeded key wins over a failed key
        /// when both are given. Failed finishes the step with the keys discovered so far, and any
        /// other state finishes it as succeeded.
        /// </summary>
        private void NotifySettingsChanged(ProgressState state, string succeededDeviceKey, string failedDeviceKey)
        {
            if (state == ProgressState.InProgress && (succeededDeviceKey == null && failedDeviceKey == null))
            {
                _behaviorViewModel.DetectSettingsChanges.Start();
            }
            else if (state == ProgressState.InProgress && (succeededDeviceKey != null))
            {
                _behaviorViewModel.AddSuccessfullyDiscoveredDevice(succeededDeviceKey);
            }
            else if (state == ProgressState.InProgress && (failedDeviceKey != null))
            {
                _behaviorViewModel.AddFailedDevice(failedDeviceKey);
            }
            else if (state == ProgressState.Failed)
            {
                _behaviorViewModel.DetectSettingsChanges.Finish(_behaviorViewModel.DeviceDiscoveredKeys, state);
            }
            else
            {
                _behaviorViewModel.DetectSettingsChanges.Finish(ProgressState.Succeeded);
            }
        }

        /// <summary>
        /// Runs the device write, the group table and the edge-device upload inside one BLE
        /// connection to gc. If the connection is cancelled, the second callback marks every
        /// line-powered device failed and, for networked groups, the upload as well.
        /// </summary>
        private async Task WriteDeviceBehaviors(RedboxDevice gc, string groupKey, Dictionary<string, Device> groupDevices,
            Dictionary<string, TriggerEffectsOverlay> deviceTeOverlays,
            Dictionary<string, List<PresetSceneToken>> devicePresetSceneTokens, NetworkAddress groupMonitorAddress)
        {
            var group = Models.Groups.ById(groupKey);
            var groupId = group.GroupId;

            // True only when the connected device itself reports network mode; only then is it
            // switched to client mode while writing and back to normal afterwards.
            bool hasNetworkMode = groupDevices.Any(gd => gd.Value.HasCapability(CapabilityType.ReportNetworkMode) && gd.Value.NetworkAddress == gc.NetworkAddress);

            await Ble.WithConnectionTo(gc,
                async client =>
                {
                    // Checked before anything is sent to the group.
                    await ValidateBleKey(client, groupKey).ConfigureAwait(false);

                    // Any wakeup error stops the whole sequence: no settings, group table or
                    // upload are written, and the battery step is marked failed, which Save then
                    // sees.
                    try
                    {
                        await WakeupLowPowerDevicesIfNecessary(client, null, gc.NetworkAddress).ConfigureAwait(false);
                    } 
                    catch(Exception e)
                    {
                        Log.Error($"Failed to wakeup low power devices: {e}");
                        _behaviorViewModel.SaveBatteryPoweredSettings.Finish(ProgressState.Failed);
                        return;
                    }

                    // The battery-failure exception thrown at the end of the settings write is
                    // only logged, so the group table is still written.
                    try
                    {
                        await WriteDeviceSettingsAsync(client, gc.NetworkAddress, groupDevices, deviceTeOverlays, devicePresetSceneTokens, groupMonitorAddress).ConfigureAwait(false);
                    }
                    catch (NoPacketResponseReceivedException e)
                    {
                        Log.Error(e.ToString());
                    }

                    if (hasNetworkMode)
                    {
                        await client.SetNetworkMode(RedboxNetworkMode.Client).ConfigureAwait(false);
                    }

                    _behaviorViewModel.SaveGroupTable.Start();

                    // The group table result decides all devices at once: on success every device
                    // is marked succeeded and the device at the group monitor address becomes the
                    // coordinator (null if none matches).
                    if (await BuildAndWriteGroupTable(client, groupMonitorAddress, groupId, groupDevices).ConfigureAwait(false))
                    {
                        _behaviorViewModel.AddSuccessfulGroupTableDevices(groupDevices.Keys.ToList());
                        group.CoordinatorId = groupDevices.Values.FirstOrDefault(gm => gm.NetworkAddress == groupMonitorAddress)?.CloudId;
                        await Models.Groups.UpdateAsync(group, false).ConfigureAwait(false);
                    }
                    else
                    {
                        // After a group table failure the network mode is restored and the upload
                        // and reset steps are skipped.
                        _behaviorViewModel.AddFailedGroupTableDevices(groupDevices.Keys.ToList());

                        if (hasNetworkMode)
                        {
                            await client.SetNetworkMode(RedboxNetworkMode.Normal).ConfigureAwait(false);
                        }
                        return;
                    }

                    bool uploadSuccessful = true;
                    EdgeDevice edgeDevice = null;
                    bool usingLegacyRepeater;
                    // Edge-device upload covers the group label, clearing old battery data, and
                    // pushing each battery device's data.
                    if (group.IsNetworked)
                    {
                        uploadSuccessful = true;
                        _behaviorViewModel.UploadToEdgeDevice.Start();
                        edgeDevice = null;
                        string edgeDeviceKey = group.EdgeDeviceKey;
                        try
                        {
                            // An unknown edge device key is tracked and logged; the upload still
                            // goes on, with edgeDevice left null, so legacy repeater mode is not
                            // used.
                            edgeDevice = Models.EdgeDevices.ById(edgeDeviceKey);
                        }
                        catch (KeyNotFoundException e)
                        {
                            AppAnalytics.TrackException(e, "Unknown device", new Dictionary<string, string>
                            {
                                { "edgeDeviceId", edgeDeviceKey }
                            });
                            Log.Error($"Group {groupKey} has an unknown edge device key {edgeDeviceKey}");
                        }

                        var lineDevicesList = Models.Devices.Where(d => d.IsLinePowered).ToList();

                        // Legacy mode is turned on only when the edge device supports the repeater
                        // and some line-powered device in Models.Devices does not; it is turned
                        // off again after the pushes.
                        usingLegacyRepeater = edgeDevice != null && edgeDevice.SupportsNLaRepeater  && lineDevicesList.Any(d => !d.SupportsNLaRepeater);

                        if (usingLegacyRepeater)
                        {
                            await TrySetEdgeDeviceLegacyMode(client, edgeDevice.NetworkAddress.ToDeviceId(), legacyEnabled: true).ConfigureAwait(false);
                        }

                        try
                        {
                            var payload = GroupLabelPayload.FromValues(group.GroupId, group.Name);
                            var arg = await client.SetGroupLabel(payload).ConfigureAwait(false);
                            // A false reply is only logged; only a timeout marks the upload
                            // failed.
                            if(!arg)
                            {
                                Log.Error($"Failed to set group label for {group.GroupId}");
                            }
                        }
                        catch (NoPacketResponseReceivedException e)
                        {
                            AppAnalytics.TrackException(e, "Failed to set group label", new Dictionary<string, string> { { "groupKey", groupKey } });
                            Log.Error($"Set group label for {group.GroupId} timed out");
                            uploadSuccessful = false;
                        }

                        // send device batt peripheral data to edge device after writing group label
                        if (!await TryToClearBatteryDeviceData(client, group.GroupId).ConfigureAwait(false))
                        {
                            uploadSuccessful = false;
                        }

                        // Every battery device in the group is pushed here, not only sensors; each
                        // one pushed successfully is marked networked and saved.
                        var battDevices = groupDevices.Values.Where(d => !d.IsLinePowered).ToList();
                        int deviceNum = 0;
                        foreach (var dev in battDevices)
                        {
                            try
                            {
                                await PushBatteryDeviceDataTonEcy(client, dev).ConfigureAwait(false);
                                if(!dev.IsNetworked) {
                                    dev.IsNetworked = true;
                                    await Models.Devices.UpdateAsync(dev, false).ConfigureAwait(false);
                                }
                            }
                            catch (NoPacketResponseReceivedException e)
                            {
                                AppAnalytics.TrackException(e, "Failed to push battery device data", new Dictionary<string, string> { { "deviceId", dev.CloudId } });
                                Log.Error($"Failed to push battery device data for {dev.NetworkAddress}");
                                uploadSuccessful = false;

                            }

                            deviceNum++;
                            // Progress is advanced after every device, failed or not; for example,
                            // after 2 of 4 devices it reports 2 of 4.
                            _behaviorViewModel.UploadToEdgeDevice.SetProgress(deviceNum, battDevices.Count);
                        }

                        if(usingLegacyRepeater)
                        {
                            await TrySetEdgeDeviceLegacyMode(client, edgeDevice.NetworkAddress.ToDeviceId(), legacyEnabled: false).ConfigureAwait(false);
                        }
                        
                        // A single failure of the label, the clear or any push marks the whole
                        // upload failed.
                        ProgressState uploadStatus = uploadSuccessful ? ProgressState.Succeeded : ProgressState.Failed;
                        _behaviorViewModel.UploadToEdgeDevice.Finish(uploadStatus);
                    }

                    // Runs for networked and non-networked groups alike, before network mode is
                    // restored.
                    await ResetOnDisconnectIfNecessary(client).ConfigureAwait(false);

                    if (hasNetworkMode)
                    {
                        await client.SetNetworkMode(RedboxNetworkMode.Normal).ConfigureAwait(false);
                    }
                },
                taskCancelled =>
                {
                    foreach (var deviceKey in groupDevices.Keys)
                    {
                        if (groupDevices[deviceKey].IsLinePowered)
                        {
                            _behaviorViewModel.AddFailedDevice(deviceKey);
                        }
                    }

                    if(group.IsNetworked)
                    {
                        _behaviorViewModel.UploadToEdgeDevice.Finish(ProgressState.Failed);
                    }

                    // Returns a completed task because the cancellation handler has no
                    // asynchronous work.
                    return TaskTools.NoOp();
                });
        }
    }
}
