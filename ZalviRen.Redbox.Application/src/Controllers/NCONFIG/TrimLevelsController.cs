/*
 * Reads dimmable zone devices through a BLE connection to an nConfig access point and writes trim
 * levels (high-end, low-end and a phase-cut value) into their master settings.
 * GetCurrentTrimDevices reads the device list, filters it and sends it out as "devices:updated".
 * SaveTrim first picks target devices: by low-end trim encoding when isMaster is set, otherwise by
 * serial id. DeviceSettingsPlan.ApplyTrimLevels then rewrites each target's MasterSettingsPayload
 * in memory. Each target is then written in turn and read back, with progress counting one write
 * step and one read step per device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Enums.NConfig;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Models.ViewModels.nConfig;
using ZalviRen.Utils.Threading;
using ImmutableBinaryId = ZalviRen.nLight.Ids.ImmutableBinaryId;
using SettingsPlan = ZalviRen.Redbox.Application.Behaviors.NConfig.SettingsPlan;
using NConfigDevice = ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig.NConfigDevice;
using TrimLevelDevices = ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig.TrimLevelDevices;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    public class TrimLevelsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<TrimLevelsController>();

        public TrimLevelsController(App app) : base(app)
        {
        }

        /// <summary>
        /// Reads the default settings, master settings and model name/date code one after another
        /// and stores each on the device as it arrives. A missing reply returns false; any other
        /// exception reaches the caller. If a later read fails, the payloads already read stay
        /// replaced on the device.
        /// </summary>
        private async Task<bool> ReadDeviceSettingsAsync(NioBtClient client, ZoneDevice device)
        {
            var deviceId = device.DeviceId;
            try
            {
                device.DefaultSettingsPayload = (await client.ReadDefaultSettingsAsync(deviceId, false).ConfigureAwait(false));
                device.MasterSettingsPayload = (await client.ReadMasterSettingsAsync(deviceId, false).ConfigureAwait(false));
                device.ModelNameAndDateCodePayload = (await client.ReadModelNameAndDateCodeAsync(deviceId, false).ConfigureAwait(false));
            }
            catch (NoPacketResponseReceivedException e)
            {
                Log.Error(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports one progress step, ReadDeviceSettings, and sends the filtered device list for
        /// the connected access point.
        /// </summary>
        public async Task GetCurrentTrimDevices(Guid accessPointId)
        {
            var progressItems = new Dictionary<NConfigProgressKeys, bool>
            {
                [NConfigProgressKeys.ReadDeviceSettings] = false
            };
            using (var vm = new GenericProgressViewModel(progressItems, "nconfig.progress", accessPointId.ToString()))
            {
                vm.Start(NConfigProgressKeys.ReadDeviceSettings);
                // The cancellation callback returns a no-op task, so a cancelled connection does
                // nothing more here.
                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, nConfigDevice) =>
                {
                    // Starts as an empty list so the variable already has the read-only list type
                    // that GetZoneDevicesAsync returns.
                    var blDevices = (IReadOnlyList<ZoneDevice>)new List<ZoneDevice>();
                    // retrieve Zone devices
                    try
                    {
                        blDevices = await client.GetZoneDevicesAsync(onlyReadCache:true).ConfigureAwait(false);
                    }
                    catch (NoPacketResponseReceivedException e)
                    {
                        Log.Error(e.ToString());
                        NotifyError(ErrorKey.FailedToRetrieveDeviceInformation);

                        // vm.Finish is not called on this path; the error notice is the only
                        // result.
                        return;
                    }

                    // Keeps only dimmable, supported devices that are not dimmable photocells.
                    // Where is deferred, so the filter runs each time Ldevices is enumerated.
                    var Ldevices = blDevices.Where(d => d.IsDimmable && !d.IsDimmablePhotocell && d.IsSupported);
                    // The count passed here is blDevices.Count(), every device read, not the size
                    // of the filtered set.
                    vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Succeeded, NConfigErrorKeys.NoErrors,
                        blDevices.Count());

                    // The response pairs the connected nConfig device's serial id with the
                    // filtered devices.
                    App.Respond("devices:updated",
                        new { nConfigDevice.SerialId, Devices = Ldevices });
                }, taskCancelled: (taskCancelled) => { return TaskTools.NoOp(); }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Holds the logic that turns trim requests into new master settings payloads; SaveTrim
        /// calls only ApplyTrimLevels.
        /// </summary>
        private class DeviceSettingsPlan : Dictionary<string, Dictionary<DataFieldNamespace, SettingsPlan>>
        {
            /// <summary>
            /// Changes the ZoneDevice objects held in aDict by replacing their
            /// MasterSettingsPayload; the dictionary itself is neither added to nor removed from.
            /// One plan from GetTrimSettings is shared by every TrimSettings call in this pass, and
            /// TrimSettings writes into it.
            /// </summary>
            public void ApplyTrimLevels(ref Dictionary<DeviceId, ZoneDevice> aDict, TrimLevelDevices[] aTrimDevice, bool isMaster)
            {
                var tPlan = GetTrimSettings();

                foreach (var tDevice in aTrimDevice)
                {
                    // For v1 the text value is scaled by 10, and other types use it as is. Parsing
                    // is culture-invariant, so "9.5" for v1 gives 95 and "95" for v2 gives 95.
                    // Convert.ToInt32 on a decimal rounds half to even, so "12.5" for v2 becomes
                    // 12.
                    decimal maxValue = (tDevice.voltageType.Equals("v1", StringComparison.OrdinalIgnoreCase) ? Convert.ToDecimal(tDevice.maxValue, CultureInfo.InvariantCulture) * 10 : Convert.ToDecimal(tDevice.maxValue, CultureInfo.InvariantCulture));
                    decimal minValue = (tDevice.voltageType.Equals("v1", StringComparison.OrdinalIgnoreCase) ? Convert.ToDecimal(tDevice.minValue, CultureInfo.InvariantCulture) * 10 : Convert.ToDecimal(tDevice.minValue, CultureInfo.InvariantCulture));
                    var phaseCut = tDevice.phaseCutValue;
                    {
                        // Non-master mode changes only the device whose key equals the request's
                        // serial id. A serial id that is not in the dictionary is skipped.
                        if (!isMaster)
                        {
                            var dev = aDict.ContainsKey(tDevice.serialID) ? aDict[tDevice.serialID] : null;
                            // Both ids are cast to ImmutableBinaryId before comparing, so the
                            // match does not rest on DeviceId's own equality.
                            if (dev != null && (ImmutableBinaryId)dev.DeviceId == (ImmutableBinaryId)tDevice.serialID)
                            {
                                dev.MasterSettingsPayload = TrimSettings(dev.MasterSettingsPayload, tPlan,
                                    Convert.ToInt32(maxValue),
                                    Convert.ToInt32(minValue), phaseCut, tDevice.voltageType);
                            }
                        }
                        else
                        {
                            // Master mode tests every device against each request and changes a
                            // device only when its HighEndTrimPct encoding matches the voltage
                            // type: v1 to HighEndTrim_LowVoltage, v2 to HighEndTrim_Pcd, v3 to
                            // HighEndTrim_Digital. Any other voltage type changes nothing.
                            // SaveTrim selected these devices by low-end encoding, so a device
                            // here must match on both encodings.
                            foreach (var item in aDict)
                            {
                                if (tDevice.voltageType.Equals("v1", StringComparison.OrdinalIgnoreCase))
                                {
                                    var dev = item.Value;
                                    if (dev.MasterSettingsPayload.GetValues()
                                        .Find(v => v.Type == SettingType.HighEndTrimPct).Encoding.ToString().Equals("HighEndTrim_LowVoltage", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dev.MasterSettingsPayload = TrimSettings(dev.MasterSettingsPayload, tPlan,
                                            Convert.ToInt32(maxValue),
                                            Convert.ToInt32(minValue), phaseCut, tDevice.voltageType);
                                    }
                                }
                                else if (tDevice.voltageType.Equals("v2", StringComparison.OrdinalIgnoreCase))
                                {
                                    var dev = item.Value;
                                    if (dev.MasterSettingsPayload.GetValues()
                                        .Find(v => v.Type == SettingType.HighEndTrimPct).Encoding.ToString().Equals("HighEndTrim_Pcd", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dev.MasterSettingsPayload = TrimSettings(dev.MasterSettingsPayload, tPlan,
                                            Convert.ToInt32(maxValue),
                                            Convert.ToInt32(minValue), phaseCut, tDevice.voltageType);
                                    }
                                }
                                else if(tDevice.voltageType.Equals("v3", StringComparison.OrdinalIgnoreCase))
                                {
                                    var dev = item.Value;
                                    if (dev.MasterSettingsPayload.GetValues()
                                        .Find(v => v.Type == SettingType.HighEndTrimPct).Encoding.ToString().Equals("HighEndTrim_Digital", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dev.MasterSettingsPayload = TrimSettings(dev.MasterSettingsPayload, tPlan,
                                            Convert.ToInt32(maxValue),
                                            Convert.ToInt32(minValue), phaseCut, tDevice.voltageType);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Goes through the payload's values and replaces every value whose type is a plan key,
            /// plus type 158 when the phase-cut text parses and the voltage type is v1–v3. It then
            /// builds a new payload with the original namespace and format key. For example, v2
            /// with 95, 10 and "2" sets HighEndTrimPct to 95, LowEndTrimPct to 10 and type 158 to
            /// 2, and leaves all other values unchanged.
            /// </summary>
            private static SettingsPayload TrimSettings(SettingsPayload originalPayload, SettingsPlan newValues, int highEndTrim, int lowendTrim, string phaseCutLoad, string voltageType)
            {
                var settingValues = originalPayload.GetValues();
                for (int i = 0; i < settingValues.Count; i++)
                {
                    var setting = settingValues[i];
                    if (newValues.ContainsKey(setting.Type) ||
                        ((int)setting.Type == 158 && int.TryParse(phaseCutLoad, out _) &&
                         (voltageType == "v1" || voltageType == "v2" || voltageType == "v3")))
                    {
                        // Only v1, v2 and v3 load the request's numbers into the plan. For any
                        // other voltage type, matching settings get whatever the plan already
                        // holds: 100 and 7 from GetTrimSettings, or values written by an earlier
                        // call in the same pass.
                        if (voltageType == "v1" || voltageType == "v2" || voltageType == "v3")
                        {
                            if(setting.Type == SettingType.HighEndTrimPct)
                            {
                                newValues[setting.Type] = highEndTrim;
                            }
                            if(setting.Type == SettingType.LowEndTrimPct)
                            {
                                newValues[setting.Type] = lowendTrim;
                            }
                            // The phase-cut value is applied only when it parses as an integer.
                            // Setting type 158 is not in the default plan. It reaches this branch
                            // when the phase-cut value parses or the plan already holds that key.
                            if((int)setting.Type == 158)
                            {
                                int phaseValue = 0;
                                if (int.TryParse(phaseCutLoad, out phaseValue))
                                {
                                    newValues[setting.Type] = phaseValue;
                                }
                                
                            }
                        }
                        // The plan always has this key here. Either it was a plan key already, or
                        // the entry condition needed the phase-cut text to parse, and then the
                        // branch above stored it.
                        settingValues[i] = (SettingValue)ReplicateWithNewValue(setting, newValues[setting.Type]);
                    }
                }

                // The rebuilt payload replaces the device's payload in the caller; the original
                // payload object is not changed.
                var payload = SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, settingValues);

                return payload;
            }

            private static SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
            {
                // Keeps the encoding and pole number and swaps only the value. The result is
                // always a SimpleSettingValue, whatever type the original value had.
                return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
            }

            /// <summary>
            /// Makes a new plan on each call, so defaults of 100 high-end and 7 low-end start every
            /// ApplyTrimLevels pass.
            /// </summary>
            private static SettingsPlan GetTrimSettings() => new SettingsPlan
            {
                [SettingType.HighEndTrimPct] = 100,
                [SettingType.LowEndTrimPct] = 7,
            };
        }

        /// <summary>
        /// isMaster decides whether each request targets every device of a voltage type or the
        /// single device named by serialID.
        /// </summary>
        public async Task SaveTrim(Guid accessPointId, TrimLevelDevices[] trimDevices, bool isMaster)
        {
            // Logs an analytics event that carries only the access point id.
            AppAnalytics.TrackEvent(
                new Dictionary<string, string> { { "accessPointId", accessPointId.ToString() } });

            var progressItems = new Dictionary<NConfigProgressKeys, bool>
            {
                [NConfigProgressKeys.WriteDeviceSettings] = true
            };
            using (var vm = new GenericProgressViewModel(progressItems, "nconfig.progress", accessPointId.ToString()))
            {
                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, a) =>
                {
                    Dictionary<DeviceId, ZoneDevice> devicesToTrim = new Dictionary<DeviceId, ZoneDevice>();
                    List<ZoneDevice> relevantDevices;

                    // This read is outside the try blocks, so a failure here ends the connection
                    // callback with the exception.
                    IReadOnlyList<ZoneDevice> blDevices =
                        await client.GetZoneDevicesAsync(onlyReadCache: true).ConfigureAwait(false);

                    try
                    {
                        foreach (var tDevice in trimDevices)
                        {
                            // Errors for one request are logged, and the loop moves on to the next
                            // request. For example, a serial id with no matching device gives a
                            // null from FirstOrDefault, and the exception it causes lands here.
                            try
                            {
                                if (isMaster)
                                {
                                    relevantDevices = new List<ZoneDevice>();
                                    // Candidates must be supported, must not be dimmable
                                    // photocells, and must have a master settings value of type
                                    // LowEndTrimPct. The list is rebuilt for each request.
                                    relevantDevices = blDevices
                                        .Where(dev => dev.IsSupported &&
                                                      !dev.IsDimmablePhotocell &&
                                                      dev.MasterSettingsPayload != null &&
                                                      dev.MasterSettingsPayload.GetValues()
                                                          .Find(val => val != null && val.Type == SettingType.LowEndTrimPct) !=
                                                      null).ToList();

                                    // An unknown voltage type leaves the encoding empty, and that
                                    // matches no device, so the request adds nothing.
                                    var encoding = string.Empty;
                                    switch (tDevice.voltageType)
                                    {
                                        case "v1":
                                            encoding = "LowEndTrim_LowVoltage";
                                            break;
                                        case "v2":
                                            encoding = "LowEndTrim_Pcd";
                                            break;
                                        case "v3":
                                            encoding = "LowEndTrim_Digital";
                                            break;
                                    }

                                    // The == comparison is case-sensitive, unlike the
                                    // case-insensitive encoding checks in ApplyTrimLevels.
                                    var trimDevs = relevantDevices.Where(dev => dev.MasterSettingsPayload.GetValues()
                                                                                    .Find(val => val != null && val.Type ==
                                                                                                 SettingType.LowEndTrimPct).Encoding
                                                                                    .ToString() ==
                                                                                encoding)
                                        .ToList();

                                    // The dictionary removes duplicates, so a device matched by
                                    // several requests is written only once.
                                    foreach (var trimDev in trimDevs)
                                    {
                                        if (!devicesToTrim.ContainsKey(trimDev.DeviceId))
                                        {
                                            devicesToTrim.Add(trimDev.DeviceId, trimDev);
                                        }
                                    }
                                }
                                else
                                {
                                    var nonMasterTrimDevice = blDevices
                                        .FirstOrDefault(val =>
                                            (ImmutableBinaryId)val.DeviceId == (ImmutableBinaryId)tDevice.serialID);
                                    if (!devicesToTrim.ContainsKey(nonMasterTrimDevice.DeviceId) &&
                                        nonMasterTrimDevice.IsSupported)
                                    {
                                        devicesToTrim.Add(nonMasterTrimDevice.DeviceId, nonMasterTrimDevice);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error(e.ToString());
                                continue;
                            }
                        }

                        var deviceSettingsPlan = new DeviceSettingsPlan();

                        // For example, 3 selected devices give 6 progress steps: 3 writes followed
                        // by 3 read-backs.
                        var totalDevicesToRead = (devicesToTrim.Count *
                                                  2); //1 for read and 1 for write
                        vm.Start(NConfigProgressKeys.WriteDeviceSettings, totalDevicesToRead);

                        var errors = new List<DeviceId>();

                        // This must run after selection and before the writes, because the write
                        // loop sends the MasterSettingsPayload it leaves on each device.
                        deviceSettingsPlan.ApplyTrimLevels(ref devicesToTrim, trimDevices, isMaster);

                        // Writes run one at a time. A device that does not reply is recorded in
                        // errors, and the loop goes on; progress moves forward either way.
                        foreach (var kvpDevice in devicesToTrim)
                        {
                            DeviceId deviceId = kvpDevice.Key;
                            ZoneDevice zoneDevice = kvpDevice.Value;
                            try
                            {
                                await client.WriteMasterSettingsAsync(deviceId, zoneDevice.MasterSettingsPayload)
                                    .ConfigureAwait(false);
                            }
                            catch (NoPacketResponseReceivedException e)
                            {
                                errors.Add(deviceId);
                                Log.Error(e.ToString());
                            }

                            vm.IncrementProgress(NConfigProgressKeys.WriteDeviceSettings);
                        }

                        // The read-back stores the device's current payloads on each ZoneDevice. A
                        // device that fails both the write and the read is added to errors twice.
                        foreach (var zoneDevice in devicesToTrim.Values)
                        {
                            bool pass = await ReadDeviceSettingsAsync(client, zoneDevice).ConfigureAwait(false);
                            if (!pass)
                            {
                                errors.Add(zoneDevice.DeviceId);
                            }

                            vm.IncrementProgress(NConfigProgressKeys.WriteDeviceSettings);
                        }

                        // One error from any write or read marks the whole step failed, and the
                        // list of failed ids is passed to Finish.
                        var state = errors.Count > 0 ? ProgressState.Failed : ProgressState.Succeeded;
                        vm.Finish(NConfigProgressKeys.WriteDeviceSettings, state,
                            NConfigErrorKeys.WriteDeviceSettingsFailed, totalDevicesToRead, errors);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.ToString());
                        // The exception is logged and then thrown again, so the connection wrapper
                        // still sees the failure.
                        throw;
                    }

                    
                }, taskCancelled: (taskCancelled) => { return TaskTools.NoOp(); }).ConfigureAwait(false);
            }
            
        }
    }
}
