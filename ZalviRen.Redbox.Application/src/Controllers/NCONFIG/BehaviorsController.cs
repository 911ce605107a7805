/*
 * Reads and writes lighting behavior configuration for zone devices reached through a Bluetooth
 * connection to an nConfig access point. GetCurrent lists the supported devices (NioBt and Nps80
 * units excluded), rebuilds behaviors and tracking channels from them, and responds with
 * "behaviors:updated". Save runs a pipeline over the devices not listed as previously successful:
 * read settings, optionally rewrite wall pod mode for preset scene behaviors, apply a settings
 * plan, write, then read back to confirm. One failedDevices list is shared by every step and
 * mutated in place. A device added to it by any step is skipped by the later reads and writes, and
 * each step reports progress under its own key on a shared GenericProgressViewModel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using ZalviRen.Redbox.Application.Helpers;
using SettingsHelpers = ZalviRen.BluetoothLE.Zone.Helpers.SettingsHelpers;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.NConfig;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Models.ViewModels.nConfig;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    public class BehaviorsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<BehaviorsController>();
        public BehaviorsController(App app) : base(app) { }

        /// <summary>
        /// Any entry marks the step Failed, including entries added by earlier steps that share the
        /// same list, so a later step can report Failed even when its own devices all succeeded.
        /// </summary>
        private ProgressState GetFinalStatus(List<DeviceId> failedList)
        {
            return failedList.Count > 0 ? ProgressState.Failed : ProgressState.Succeeded;
        }

        /// <summary>
        /// Reads settings for a list of zone devices.
        /// </summary>
        /// <returns>The settings async.</returns>
        /// <param name="client">Client.</param>
        /// <param name="zoneDevices">Zone devices.</param>
        private async Task<List<DeviceId>> ReadSettingsAsync(NioBtClient client, Dictionary<DeviceId, ZoneDevice> zoneDevices, List<DeviceId> failedDevices, GenericProgressViewModel vm, NConfigProgressKeys progressKey, NConfigErrorKeys errorKey)
        {
            // The progress total counts every device in the dictionary, including ones skipped as
            // already failed, because IncrementProgress below runs for skipped devices too.
            vm.Start(progressKey, zoneDevices.Count);

            foreach (var dev in zoneDevices)
            {
                DeviceId devId = dev.Key;

                // A device that failed an earlier step keeps its stale or partial payloads and is
                // not read again.
                if (!failedDevices.Contains(devId))
                {
                    ZoneDevice devData = dev.Value;

                    bool success = await ReadDeviceSettingsAsync(client, devData).ConfigureAwait(false);
                    if (!success)
                    {
                        failedDevices.Add(devId);
                    }
                }

                vm.IncrementProgress(progressKey);
            }

            // The same list object is both mutated and returned, so callers that ignore the return
            // value still see the added failures.
            vm.Finish(progressKey, GetFinalStatus(failedDevices), errorKey, zoneDevices.Count(), failedDevices);

            return failedDevices;
        }

        /// <summary>
        /// Reads a device's settings.
        /// </summary>
        /// <returns>The device settings async.</returns>
        /// <param name="client">Client.</param>
        /// <param name="device">Device.</param>
        private async Task<Boolean> ReadDeviceSettingsAsync(NioBtClient client, ZoneDevice device)
        {
            var devId = device.DeviceId;
            try
            {
                // The three reads run in sequence, and only the no-response exception is caught;
                // if the second or third read throws, the payloads already assigned stay on the
                // device while the method reports false.
                device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(devId).ConfigureAwait(false);
                device.MasterSettingsPayload = await client.ReadMasterSettingsAsync(devId).ConfigureAwait(false);
                device.ModelNameAndDateCodePayload = await client.ReadModelNameAndDateCodeAsync(devId).ConfigureAwait(false);
            }
            catch (ZalviRen.nLight.SensorNet.Packets.NoPacketResponseReceivedException ex)
            {
                Log.Error(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the device to the shared list when the graphic wall pod write either gets no
        /// response or returns false, and returns that same list.
        /// </summary>
        private async Task<List<DeviceId>> WriteGFXDevice(NioBtClient client, ZoneDevice device, List<DeviceId> failedDevices)
        {
            // Starts true so that only an explicit false result from the write, not the initial
            // value, marks the device as failed.
            var setupFile = true;

            try
            {
                setupFile = await client.WriteGFXWallpodSettingsAsync(device.DeviceId, device.GfxWallPodFileInfo).ConfigureAwait(false);
            }
            catch (ZalviRen.nLight.SensorNet.Packets.NoPacketResponseReceivedException ex)
            {
                failedDevices.Add(device.DeviceId);
                Log.Error(ex.ToString());
                return failedDevices;
            }
            if (!setupFile)
            {
                failedDevices.Add(device.DeviceId);
            }
            return failedDevices;
        }

        /// <summary>
        /// Writes the settings async.
        /// </summary>
        /// <returns>The settings async.</returns>
        /// <param name="client">Client.</param>
        /// <param name="zoneDevices">Zone devices.</param>
        private async Task<List<DeviceId>> WriteSettingsAsync(NioBtClient client, Dictionary<DeviceId, ZoneDevice> zoneDevices, List<DeviceId> failedDevices, GenericProgressViewModel vm, NConfigProgressKeys progressKey, NConfigErrorKeys errorKey)
        {
            // Every device in the dictionary advances the progress once, through the finally
            // block, whether it is written, skipped or fails.
            vm.Start(progressKey, zoneDevices.Count);

            foreach (var kvp in zoneDevices)
            {
                DeviceId devId = kvp.Key;
                ZoneDevice device = kvp.Value;

                try
                { 
                    if (!failedDevices.Contains(devId))
                    {
                        // Master settings are written only when a payload exists and holds at
                        // least one value, so a device whose master read returned nothing is not
                        // sent an empty master payload.
                        if (device.MasterSettingsPayload != null && device.MasterSettingsPayload.GetValues().Count > 0)
                        {
                            await client.WriteMasterSettingsAsync(devId, device.MasterSettingsPayload).ConfigureAwait(false);
                        }

                        // Default settings are always written for a device that has not failed,
                        // even when the master write was skipped.
                        await client.WriteDefaultSettingsAsync(devId, device.DefaultSettingsPayload, true).ConfigureAwait(false);

                        if (device.IsGraphicWallpod)
                        {
                            // The graphic wall pod write runs after the default settings write,
                            // and a failure there is added to the list without stopping the loop.
                            failedDevices = await WriteGFXDevice(client, device, failedDevices).ConfigureAwait(false);
                        }
                    }
                }
                catch (ZalviRen.nLight.SensorNet.Packets.NoPacketResponseReceivedException ex)
                {
                    failedDevices.Add(devId);
                    Log.Error(ex.ToString());
                }
                finally
                {
                    vm.IncrementProgress(progressKey);
                }
            }

            vm.Finish(progressKey, GetFinalStatus(failedDevices), errorKey, zoneDevices.Count(), failedDevices);

            return failedDevices;
        }

        public async Task GetCurrent(Guid accessPointId)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>()
            { ["accessPointId"] = accessPointId.ToString() });

            Dictionary<NConfigProgressKeys, bool> progressParams = new Dictionary<NConfigProgressKeys, bool>()
            {
                { NConfigProgressKeys.ReadDeviceSettings, false },
            };

            // The view model is disposed when the using block ends, after the connection callback
            // or the cancellation callback has finished.
            using (var vm = new GenericProgressViewModel(progressParams, "nconfig.behaviors:getCurrentProgress", accessPointId.ToString()))
            {
                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, nConfigDevice) => {
                    // The step starts with a total of zero because the device list is not known
                    // until the zone query returns.
                    vm.Start(NConfigProgressKeys.ReadDeviceSettings, 0);

                    List<ZoneDevice> supportedDevices = new List<ZoneDevice>();

                    try
                    {
                        // Devices that are unsupported, NioBt or Nps80 are dropped before
                        // behaviors are rebuilt, so they never appear in the response.
                        supportedDevices = (await client.GetZoneDevicesAsync().ConfigureAwait(false))
                            .Where(d => d.IsSupported && !d.IsNioBt && !d.IsNps80).ToList();
                    }
                    catch (ZalviRen.nLight.SensorNet.Packets.NoPacketResponseReceivedException ex)
                    {
                        // If the device listing gets no response, the step is marked Failed with
                        // no response sent and no behaviors reconstructed.
                        vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Failed, NConfigErrorKeys.FailedToRetrieveDeviceInfo, 0, null);
                        Log.Error(ex.ToString());
                        return;
                    }

                    List<Behavior> behaviors = NConfigBehaviors.ReconstructBehaviors(supportedDevices);
                    Dictionary<DeviceId, List<int>> trackingChannels = NConfigBehaviors.GetTrackingChannels(supportedDevices);

                    Respond("behaviors:updated",
                        new { serialId = nConfigDevice.SerialId.ToString(), behaviors, trackingChannels });

                }, taskCancelled =>
                {
                    vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Failed, NConfigErrorKeys.FailedToConnect, 0, null);
                    RespondAccessPointsFree();
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies the encoding and pole number into a new SimpleSettingValue, so the replacement
        /// still matches the pole and encoding lookups in WallPodModeSettings.
        /// </summary>
        private SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
        {
            return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
        }

        /// <summary>
        /// Builds a one-entry plan for the WallpodMode setting: 2 when enabled, 5 when not.
        /// </summary>
        private SettingsPlan GetWallPodModeSettings(bool isEnable) {
            return new SettingsPlan
            {
                [SettingType.WallpodMode] = isEnable ? 2 : 5,
            };
        }

        /// <summary>
        /// Applies the wall pod mode to the given poles of a device's default settings.
        /// </summary>
        /// <returns><c>true</c>, if settings was modded, <c>false</c> otherwise.</returns>
        /// <param name="device">Device.</param>
        /// <param name="newValues">New setting values.</param>
        /// <param name="PolePair">Poles to configure.</param>
        private bool WallPodModeSettings(ZoneDevice device, SettingsPlan newValues, List<int> PolePair)
        {
            SettingsPayload settingsPayload = device.DefaultSettingsPayload;
            var newSettings = settingsPayload.GetValues();
            bool isConfigured = false;

            foreach (var pole in PolePair)
            {
                // On an Sdx scene selector the last pole is never touched; with PoleCount 2 and
                // PolePair [0, 1], pole 1 is skipped and only setting pole 1 (from pole 0) is
                // changed.
                if (device.IsSceneSelectorSdx && pole == device.PoleCount - 1)
                {
                    continue;
                }
                ButtonAction hold_dim_ButtonAction = default(ButtonAction);
                SettingsHelpers.TryGetButtonActionsWithDisable(newSettings, pole + 1, out hold_dim_ButtonAction);

                // For actions other than Unlock, both hold actions become Off's numeric value when
                // the current action is Off, and 2 otherwise.
                if (hold_dim_ButtonAction != ButtonAction.Unlock)
                {
                    SettingValue o = newSettings.FirstOrDefault(sv => sv.PoleNumber == pole + 1 && sv.Encoding == SettingEncoding.ButtonAction_HoldUp);
                    if (o != null)
                    {
                        // The new values replace the matching entries in newSettings.
                        newSettings[newSettings.IndexOf(o)] = ReplicateWithNewValue(o, (hold_dim_ButtonAction == ButtonAction.Off ? (int)hold_dim_ButtonAction : 2));

                        SettingValue u = newSettings.FirstOrDefault(sv => sv.PoleNumber == pole + 1 && sv.Encoding == SettingEncoding.ButtonAction_HoldDown);
                        // The hold down entry is looked for only when a hold up entry exists for
                        // the same pole.
                        if (u != null)
                        {
                            newSettings[newSettings.IndexOf(u)] = ReplicateWithNewValue(u, (hold_dim_ButtonAction == ButtonAction.Off ? (int)hold_dim_ButtonAction : 2));
                        }
                    }
                }
            }

            for (int i = 0; i < newSettings.Count; i++)
            {
                SettingValue s = newSettings[i];
                // With an empty PolePair nothing changes, isConfigured stays false, and the caller
                // does not queue the device.
                if (PolePair.Count > 0)
                {
                    foreach (var pole in PolePair)
                    {
                        if (device.IsSceneSelectorSdx && pole == device.PoleCount - 1)
                        {
                            continue;
                        }
                        if ((int)s.Encoding == 2004 && s.PoleNumber == pole + 1 && s.GetValueInt32() != 2)
                        {
                            newSettings[i] = (SettingValue)ReplicateWithNewValue(s, newValues[s.Type]);
                            isConfigured = true;
                        }
                    }
                }
            }

            // The payload is rebuilt with the original namespace and format key, so only the
            // values differ from what was read.
            device.DefaultSettingsPayload = SettingsPayload.FromValues(settingsPayload.Namespace, settingsPayload.SettingFormatKey, newSettings);

            return isConfigured;
        }

        /// <summary>
        /// Writes the wall pod wall pod mode.
        /// </summary>
        /// <returns>The wall pod mode.</returns>
        /// <param name="client">Client.</param>
        /// <param name="devicesPresent">Devices present.</param>
        /// <param name="behaviors">Behaviors.</param>
        /// <param name="failedDevices">Failed devices.</param>
        /// <param name="vm">Vm.</param>
        private async Task<List<DeviceId>> WriteWallPodMode(NioBtClient client, ZoneDevice[] devicesPresent, List<Behavior> behaviors, List<DeviceId> failedDevices, GenericProgressViewModel vm)
        {
            var wallPodTargetedDevices = new Dictionary<DeviceId, ZoneDevice>();

            // Only PresetScene behaviors are handled, and each is read through its individually
            // controlled zones.
            foreach (IndividuallyControlledBehavior presetSceneBehavior in behaviors.Where(b => b.Type == BehaviorType.PresetScene).Select(b => b as IndividuallyControlledBehavior))
            {
                // The mode resets to disabled for each behavior. It switches to enabled at the
                // first device with a non-empty pole list and stays enabled for that behavior's
                // remaining devices. Devices visited earlier in the same behavior have already
                // been given the disabled plan.
                var coreBehaviorSettings = GetWallPodModeSettings(false);
                foreach (Zone zone in presetSceneBehavior.IndividuallyControlledZones)
                {
                    foreach (var kvp in zone.DevicePoles)
                    {
                        string deviceId = kvp.Key;
                        DeviceId actualDeviceId = new DeviceId(deviceId);
                        List<int> devicePolePairs = kvp.Value;
                        if (devicePolePairs.Count > 0)
                        {
                            coreBehaviorSettings = GetWallPodModeSettings(true);
                        }
                        ZoneDevice theDevice = devicesPresent.FirstOrDefault(x => x.DeviceId == actualDeviceId);

                        // Device ids absent from the present devices, and devices that are neither
                        // scene selectors nor Nio1S, are ignored.
                        if (theDevice != null && (theDevice.IsSceneSelector || theDevice.IsNio1S))
                        {
                            if (WallPodModeSettings(theDevice, coreBehaviorSettings, devicePolePairs)) {
                                // A device targeted by several behaviors or zones is queued once,
                                // but WallPodModeSettings still runs each time and edits its
                                // payload again.
                                if (!wallPodTargetedDevices.ContainsKey(theDevice.DeviceId)) {
                                    wallPodTargetedDevices.Add(theDevice.DeviceId, theDevice);
                                }
                            }
                        }
                    }
                }   
            }

            // Only devices whose wall pod entries actually changed are written, under the wall pod
            // progress key, and they share the caller's failure list.
            failedDevices = await WriteSettingsAsync(client, wallPodTargetedDevices, failedDevices, vm, NConfigProgressKeys.WriteWallPodSettings, NConfigErrorKeys.WriteWallPodSettingsFailed).ConfigureAwait(false);

            return failedDevices;
        }
     
        public async Task Save(Guid accessPointId, List<Behavior> behaviors, List<DeviceId> previouslySuccessfulDevices)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>()
            {
                ["accessPointId"] = accessPointId.ToString(),
                ["behaviorsCount"] = behaviors.Count.ToString(),
                ["previouslySuccessfulDevicesCount"] = previouslySuccessfulDevices.Count.ToString()
            });

            // Prepare progress status
            Dictionary<NConfigProgressKeys, bool> progressParams = new Dictionary<NConfigProgressKeys, bool>()
            {
                { NConfigProgressKeys.ReadDeviceSettings, true },
                { NConfigProgressKeys.WriteDeviceSettings, true },
                { NConfigProgressKeys.ConfirmDeviceSettings, true },
            };
            // The wall pod progress step is shown only when at least one behavior is a preset
            // scene, matching the conditional WriteWallPodMode call below.
            bool hasPresetSceneBehavior = behaviors.Any(b => b.Type == BehaviorType.PresetScene);
            if (hasPresetSceneBehavior)
            {
                progressParams[NConfigProgressKeys.WriteWallPodSettings] = true;
            }

            using (var vm = new GenericProgressViewModel(progressParams, "nconfig.progress", accessPointId.ToString()))
            {
                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, nConfigDevice) => {

                    ZoneDevice[] presentDevices;
                    var missingDevices = new Dictionary<DeviceId, ZoneDevice>();

                    var presentDevicesList = new List<ZoneDevice>();
                    var failedDevices = new List<DeviceId>();
                    try
                    {
                        presentDevices = await client.GetZoneDevicesAsync().ConfigureAwait(false);
                        // Devices that already succeeded in an earlier attempt are excluded, so a
                        // retry touches only the rest; ToDictionary throws ArgumentException on a
                        // duplicate DeviceId, which the catch below does not handle.
                        missingDevices = presentDevices.Where(dev => !previouslySuccessfulDevices.Contains(dev.DeviceId) && dev.IsSupported && !dev.IsNioBt && !dev.IsNps80)
                                                        .ToDictionary(dev => dev.DeviceId);
                        presentDevicesList = missingDevices.Values.ToList();

                        // The initial read fills each device's payloads; the wall pod and plan
                        // steps below then modify those payloads in memory.
                        failedDevices = await ReadSettingsAsync(client, missingDevices, failedDevices, vm, NConfigProgressKeys.ReadDeviceSettings, NConfigErrorKeys.ReadDeviceSettingsFailed).ConfigureAwait(false);

                        if (hasPresetSceneBehavior)
                        {
                            failedDevices = await WriteWallPodMode(client, presentDevices, behaviors, failedDevices, vm).ConfigureAwait(false);
                        }

                        // The plan covers all present devices, but behaviors are overlaid only
                        // onto the devices not previously successful, and only those devices are
                        // written below.
                        var settingsPlan = new DeviceSettingsPlan(presentDevices.ToDictionary(dev => dev.DeviceId));

                        settingsPlan.ApplyBaseline();
                        settingsPlan.OverlayBehaviors(behaviors, presentDevicesList);

                        // ApplyBaseline and OverlayBehaviors run before this write, which sends
                        // the MasterSettingsPayload and DefaultSettingsPayload held on each
                        // ZoneDevice.
                        failedDevices = await WriteSettingsAsync(client, missingDevices, failedDevices, vm, NConfigProgressKeys.WriteDeviceSettings, NConfigErrorKeys.WriteDeviceSettingsFailed).ConfigureAwait(false);

                        // The confirmation read reloads the payloads from the devices; its return
                        // value is ignored because failures are added to the shared list in place.
                        await ReadSettingsAsync(client, missingDevices, failedDevices, vm, NConfigProgressKeys.ConfirmDeviceSettings, NConfigErrorKeys.ConfirmDeviceSettingsFailed)
                            .ConfigureAwait(false);

                        // Tracking channels are computed from every present device, not only the
                        // ones written in this run.
                        Dictionary<DeviceId, List<int>> trackingChannels = NConfigBehaviors.GetTrackingChannels(presentDevices.ToList());
                        
                        vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Succeeded, NConfigErrorKeys.NoErrors, 0, null);

                        Respond("behaviors:updated",
                            new { serialId = nConfigDevice.SerialId.ToString(), behaviors, trackingChannels });
                    }
                    catch (ZalviRen.nLight.SensorNet.Packets.NoPacketResponseReceivedException ex)
                    {
                        Log.Error(ex.ToString());
                        vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Failed, NConfigErrorKeys.FailedToRetrieveDeviceInfo, 0, null);
                        return;
                    }
                }, taskCancelled =>
                {
                    vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Failed, NConfigErrorKeys.FailedToConnect, 0, null);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }
    }
}
