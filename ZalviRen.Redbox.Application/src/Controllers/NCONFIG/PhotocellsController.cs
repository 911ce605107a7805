/*
 * Runs the photocell steps of a configuration flow over a Bluetooth connection to an nConfig
 * access point. It reads each photocell device's active settings and photocell status, reports
 * which way the automatic light-level set point can still move, and writes new set-point or
 * auto-set-point values. Each public entry point opens a progress view model, connects through
 * Ble.WithConnectionToNConfig, and passes an error callback that raises a photocell or discovery
 * error key. CheckDeviceSetPointLimitsAsync is the shared read step, and its results go to the
 * front end under "photocellAdjustments" in a dictionary keyed by device id. Writes go through
 * ModifySetting, and set-point moves are resolved against the setting's list of range options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets;
using System.Collections.ObjectModel;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Enums.NConfig;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Models.ViewModels.nConfig;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Redbox.Application.Behaviors.NConfig;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    /// <summary>
    /// Each public async method builds its own progress view model and BLE session, so no state is
    /// kept between calls apart from the shared logger.
    /// </summary>
    public class PhotocellsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<PhotocellsController>();

        /// <summary>
        /// Result sent back for each device: whether the automatic set point can move up or down,
        /// the current set point, the two readings taken from the photocell installation status,
        /// and device traits copied from the ZoneDevice.
        /// </summary>
        public class AvailableSetPointAdjustments
        {
            public bool CanIncrement { get; set; }
            public bool CanDecrement { get; set; }
            public string Model { get; set; }
            public float LightLevel { get; set; }
            public double DaylightSensorValue { get; set; }
            public double FixtureDimLevel { get; set; }
            public bool IsDimmable { get; set; }
            public bool IsDaylightHarvesting { get; set; }
            public int PoleCount { get; set; }

            /// <summary>
            /// Stores each argument unchanged; callers pass values by position, so
            /// daylightSensorValue must come before fixtureDimLevel.
            /// </summary>
            public AvailableSetPointAdjustments(string model, bool canIncrement, bool canDecrement, float lightLevel, double daylightSensorValue, double fixtureDimLevel, bool isDimmable, bool isDaylightHarvesting, int poleCount)
            {
                Model = model;
                CanIncrement = canIncrement;
                CanDecrement = canDecrement;
                LightLevel = lightLevel;
                FixtureDimLevel = fixtureDimLevel;
                DaylightSensorValue = daylightSensorValue;
                IsDimmable = isDimmable;
                IsDaylightHarvesting = isDaylightHarvesting;
                PoleCount = poleCount;
            }
        }

        public PhotocellsController(App app) : base(app) {}

        /// <summary>
        /// Reads fresh active settings onto the device, replacing the payload it held, and reads
        /// the photocell installation status, then decides which set-point moves are allowed. Both
        /// readings stay 0 when the status read returns null or has no entry of the matching type.
        /// The set point stays -1 when the device has no LightLevelSetPointAutomatic setting, and
        /// then both directions are reported as allowed.
        /// </summary>
        private async Task<AvailableSetPointAdjustments> CheckDeviceSetPointLimitsAsync(NioBtClient client, ZoneDevice device)
        {
            device.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(device.DeviceId).ConfigureAwait(false);

            int daylightSensorValue = 0;
            int fixtureDimLevel = 0;

            // The LightLevel status entry feeds daylightSensorValue and the DimLevel entry feeds
            // fixtureDimLevel; only the first entry of each type is used.
            StatusValueCollection statusCollection = await client.ReadDeviceStatusAsync(device.DeviceId, StatusIdentifier.PhotocellInstallationStatus).ConfigureAwait(false);
            if (statusCollection != null )
            {
                StatusValue lightSensorStatus = statusCollection.FirstOrDefault(s => s.Type == StatusType.LightLevel);
                StatusValue daylightSensorStatus = statusCollection.FirstOrDefault(s => s.Type == StatusType.DimLevel);

                if (lightSensorStatus != null)
                {
                    daylightSensorValue = lightSensorStatus.GetValueInt32();
                }

                if (daylightSensorStatus != null)
                {
                    fixtureDimLevel = daylightSensorStatus.GetValueInt32();
                }
            }

            List<SettingValue> values = device.ActiveSettingsPayload.GetValues();
            int setPointValue = -1;
            bool daylighHarvestStatus = NConfigBehaviors.GetDaylightHarvestStatus(device);
            SettingValue setPointSetting = values.Find(v => v.Type == SettingType.LightLevelSetPointAutomatic);
            
            if (setPointSetting != null)
            {
                ReadOnlyCollection<SettingOption> options = setPointSetting.Field.Options;
                setPointValue = setPointSetting.GetValueInt32();
                if (options != null)
                {
                    // The range options are treated as ordered from lowest to highest, so the
                    // first range option is the floor and the last is the ceiling. A value of 1
                    // also counts as the floor, even when the first range option is higher.
                    // Example: with range options 10..50 and a set point of 10, CanIncrement is
                    // true and CanDecrement is false.
                    SettingOption setting = options.First(o => o.IsRangeValue);

                    // Return if setPointValue is already at the lowest value.
                    if (setting != null && (setting.RangeValue == setPointValue || setPointValue == 1))
                    {
                        return new AvailableSetPointAdjustments(device.ModelName, true, false, setPointValue, daylightSensorValue, fixtureDimLevel, device.IsDimmable, daylighHarvestStatus, device.PoleCount);
                    }
                    // At the ceiling, for example a set point of 50 with range options 10..50,
                    // only decrementing is allowed. The floor test runs first, so a list with a
                    // single range option reports increment only.
                    setting = options.Last(o => o.IsRangeValue);
                    if (setting != null && setting.RangeValue == setPointValue)
                    {
                        return new AvailableSetPointAdjustments(device.ModelName, false, true, setPointValue, daylightSensorValue, fixtureDimLevel, device.IsDimmable, daylighHarvestStatus, device.PoleCount);
                    }
                }
            }

            // Reached when the set point lies strictly between the floor and the ceiling, when the
            // setting has no option list, or when the setting is missing.
            return new AvailableSetPointAdjustments(device.ModelName, true, true, setPointValue, daylightSensorValue, fixtureDimLevel, device.IsDimmable, daylighHarvestStatus, device.PoleCount);
        }

        /// <summary>
        /// Given the optionValues of a SettingValue, the orginal value of the SettingValue, 
        /// and the number of steps to advanced by, return the adjusted value being searched for.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="originalValue"></param>
        /// <param name="steps"></param>
        /// <returns></returns>
        private static int FindNextOptionValue(IEnumerable<SettingOption> options, int originalValue, int steps)
        {
            // The list is materialised so that indexes can be used. Non-range options stay in it
            // and count toward the index, while min and max bound the result to the span from the
            // first to the last range option.
            List<SettingOption> optionsList = options.ToList();

            int min = optionsList.FindIndex(o => o.IsRangeValue);
            int max = optionsList.FindLastIndex(o => o.IsRangeValue);

            // Example: options [non-range, 10, 20, 30, 40] give min 1 and max 4. The original
            // value 20 sits at index 2, so steps +3 gives 5, which is clamped to 4 and returns 40.
            // Steps -5 gives -3, which is clamped to 1 and returns 10. If the original value is
            // not among the range options, the search starts from -1 before the steps are added.
            int indexOfOriginalValue =
                optionsList.FindIndex(o => o.IsRangeValue && o.RangeValue == originalValue);
            indexOfOriginalValue += steps;

            if (indexOfOriginalValue > max)
            {
                indexOfOriginalValue = max;
            }

            if (indexOfOriginalValue < min)
            {
                indexOfOriginalValue = min;
            }

            return optionsList[indexOfOriginalValue].RangeValue;
        }

        /// <summary>
        /// Returns a new payload with the same namespace and setting format key, in which every
        /// setting of the given type carries the new value and all other settings keep theirs. If
        /// no setting has that type, the payload is rebuilt with the same values.
        /// </summary>
        private static SettingsPayload ModifySetting(SettingsPayload originalPayload, SettingType type, int value)
        {
            List<SettingValue> newSettingValues = originalPayload.GetValues();

            for (int i = 0; i < newSettingValues.Count; i++)
            {
                SettingValue sv = newSettingValues[i];

                if (sv.Type == type)
                {
                    // Every matching entry is replaced, not just the first, and each replacement
                    // keeps that entry's pole number.
                    newSettingValues[i] = ReplicateWithNewValue(sv, value);
                }
            }

            return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, newSettingValues);
        }

        /// <summary>
        /// The replacement keeps the original's encoding and pole number; only the value changes.
        /// </summary>
        private static SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
        {
            return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
        }

        /// <summary>
        /// This method takes in a prospective change to the daylightable setting of a device that was initally false.
        /// </summary>
        /// <param name="accessPointId"></param>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task AutoAdjust(Guid accessPointId, string deviceId)
        {
            // The event is recorded before any connection is attempted, so it is logged even when
            // the connection fails.
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["accessPointId"] = accessPointId.ToString(),
                ["deviceId"] = deviceId,
            });

            var zoneDeviceId = new DeviceId(deviceId);

            using (var vm = new GenericProgressViewModel(
                new Dictionary<NConfigProgressKeys, bool>
                {
                    [NConfigProgressKeys.DeviceProcessing] = false,
                },
                "nconfig.progress",
                accessPointId.ToString()))
            {
                // The progress total is 0, so this step reports no intermediate progress before
                // Finish.
                vm.Start(NConfigProgressKeys.DeviceProcessing, 0);

                // The first delegate runs with the connected client; the second is passed as the
                // failure handler, which raises FailedPhotocellAutoAdjust and returns a completed
                // task.
                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
                {
                    ZoneDevice device = await client.GetZoneDeviceAsync(zoneDeviceId).ConfigureAwait(false);
                    device.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(zoneDeviceId).ConfigureAwait(false);
                    
                    // Settings are read fresh just before the change, so the payload written back
                    // carries the device's current values for every other setting. Only
                    // AutoSetPoint is set to 1.
                    device.ActiveSettingsPayload = ModifySetting(device.ActiveSettingsPayload, SettingType.AutoSetPoint, 1);                    
                    await client.WriteActiveSettingsAsync(zoneDeviceId, device.ActiveSettingsPayload).ConfigureAwait(false);

                    vm.Finish(
                        NConfigProgressKeys.DeviceProcessing,
                        ProgressState.Succeeded,
                        NConfigErrorKeys.NoErrors,
                        1);

                },
                _ =>
                {
                    NotifyError(ErrorKey.FailedPhotocellAutoAdjust);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This takes the user thru a 30 second process of providing enough data to the fixture so it determines 
        /// the change to the setpoint and dim level internally. This is the last step of releasing the daylight harvesting
        /// </summary>
        /// <param name="accessPointId"></param>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task AutoCalibrate(Guid accessPointId, string deviceId)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["accessPointId"] = accessPointId.ToString(),
                ["deviceId"] = deviceId,
            });

            var zoneDeviceId = new DeviceId(deviceId);

            using (var vm = new GenericProgressViewModel(
                new Dictionary<NConfigProgressKeys, bool>
                {
                    [NConfigProgressKeys.WriteDeviceSettings] = true,
                },
                "nconfig.progress",
                accessPointId.ToString()))
            {
                vm.Start(NConfigProgressKeys.WriteDeviceSettings, 30);
                vm.IncrementProgress(NConfigProgressKeys.WriteDeviceSettings);

                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
                {
                    ZoneDevice device = await client.GetZoneDeviceAsync(zoneDeviceId).ConfigureAwait(false);
                    device.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(zoneDeviceId).ConfigureAwait(false);

                    device.ActiveSettingsPayload = ModifySetting(device.ActiveSettingsPayload, SettingType.AutoSetPoint, 1);
                    await client.WriteActiveSettingsAsync(zoneDeviceId, device.ActiveSettingsPayload).ConfigureAwait(false);

                    // Together with the increment made before connecting, this loop brings
                    // progress to 30 of 30. Each step waits one second, so about 29 seconds pass
                    // after the write before the set point is read back.
                    for (int currentProgress = 2; currentProgress <= 30; currentProgress++)
                    {
                        vm.IncrementProgress(NConfigProgressKeys.WriteDeviceSettings);
                        await Task.Delay(1000).ConfigureAwait(false);
                    }

                    var adjustments = new Dictionary<string, AvailableSetPointAdjustments>();
                    // Active settings and status are read again after the wait, so the reported
                    // set point reflects any change the device made during it.
                    AvailableSetPointAdjustments a = await CheckDeviceSetPointLimitsAsync(client, device).ConfigureAwait(false);
                    adjustments.Add(deviceId, a);

                    // Keyed by the device id string as received, like the other single-device
                    // actions.
                    App.Respond("photocellAdjustments", adjustments);

                    vm.Finish(
                        NConfigProgressKeys.WriteDeviceSettings,
                        ProgressState.Succeeded,
                        NConfigErrorKeys.NoErrors,
                        30);
                },
                _ =>
                {
                    NotifyError(ErrorKey.FailedPhotocellAutoAdjust);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }

        public async Task GetAdjustments(Guid accessPointId)
        {
            using (var vm = new GenericProgressViewModel(
                new Dictionary<NConfigProgressKeys, bool>
                {
                    [NConfigProgressKeys.ReadDeviceSettings] = true,
                },
                "nconfig.progress",
                accessPointId.ToString()))
            {
                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
                {
                    // Only devices reporting a photocell are queried, and their count sets the
                    // progress total at one step per device.
                    List<ZoneDevice> photocellDevices = (await client.GetZoneDevicesAsync(true).ConfigureAwait(false)).Where(dev => dev.HasPhotocell).ToList();

                    int totalPossibleProgress = photocellDevices.Count;

                    vm.Start(NConfigProgressKeys.ReadDeviceSettings, totalPossibleProgress);

                    var adjustments = new Dictionary<DeviceId, AvailableSetPointAdjustments>();
                    var failedDevices = new List<DeviceId>();

                    foreach (ZoneDevice device in photocellDevices)
                    {
                        DeviceId deviceId = device.DeviceId;
                        AvailableSetPointAdjustments a = null;

                        // A device that does not answer does not stop the scan. Its error is
                        // logged, its id is recorded as failed, and a placeholder with no allowed
                        // moves, zero readings and one pole is stored so the front end still gets
                        // an entry for it. Other exception types are not caught here.
                        try
                        {
                            a = await CheckDeviceSetPointLimitsAsync(client, device).ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException e)
                        {
                            Log.Error(e.ToString());
                            failedDevices.Add(deviceId);
                            a = new AvailableSetPointAdjustments("", false, false, 0.0f, 0.0, 0.0, false, false, 1);
                        }

                        vm.IncrementProgress(NConfigProgressKeys.ReadDeviceSettings);
                        // Unlike the single-device actions, this dictionary is keyed by DeviceId
                        // rather than by the string id.
                        adjustments.Add(deviceId, a);
                    }

                    App.Respond("photocellAdjustments", adjustments);

                    // The state becomes CompletedWithWarningOrError when at least one device
                    // failed, and the failed ids are passed along. The ReadDeviceSettingsFailed
                    // key is passed even when nothing failed.
                    ProgressState state = failedDevices.Count > 0 ? ProgressState.CompletedWithWarningOrError : ProgressState.Succeeded;
                    vm.Finish(
                        NConfigProgressKeys.ReadDeviceSettings,
                        state,
                        NConfigErrorKeys.ReadDeviceSettingsFailed,
                        totalPossibleProgress,
                        failedDevices
                        );
                },
                _ =>
                {
                    // A connection failure here is reported as a device discovery failure rather
                    // than as a photocell error.
                    NotifyError(ErrorKey.FailedDeviceDiscovery);
                    return TaskTools.NoOp();
                }
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This is responsible for retrieving the current photosensor level, daylightable value, and determining what real time
        /// adjustments can be made to suit the needs of the environment without setting the fixture for daylight harvesting.
        /// </summary>
        /// <param name="accessPointId"></param>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task ScanPhotosensorAdjustments(Guid accessPointId, string deviceId)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["accessPointId"] = accessPointId.ToString(),
                ["deviceId"] = deviceId,
            });

            var zoneDeviceId = new DeviceId(deviceId);

            using (var vm = new GenericProgressViewModel(
                new Dictionary<NConfigProgressKeys, bool>
                {
                    [NConfigProgressKeys.ReadDeviceSettings] = false,
                },
                "nconfig.progress",
                accessPointId.ToString()))
            {
                // Read-only: no settings are written, so the device's set point is left as it is.
                vm.Start(NConfigProgressKeys.ReadDeviceSettings, 0);

                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
                {
                    ZoneDevice device = await client.GetZoneDeviceAsync(zoneDeviceId).ConfigureAwait(false);

                    var adjustments = new Dictionary<string, AvailableSetPointAdjustments>();
                    AvailableSetPointAdjustments a = await CheckDeviceSetPointLimitsAsync(client, device).ConfigureAwait(false);
                    adjustments.Add(deviceId, a);

                    App.Respond("photocellAdjustments", adjustments);

                    vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Succeeded, NConfigErrorKeys.NoErrors, 1);
                },
                _ =>
                {
                    NotifyError(ErrorKey.FailedPhotocellScan);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This method controls the adjustment to the setpoint of the photocell devices BEFORE entering for calibration step.
        /// </summary>
        /// <param name="accessPointId"></param>
        /// <param name="deviceId"></param>
        /// <param name="originalValue"></param>
        /// <returns></returns>
        public async Task AdjustToSelectedSetPointValue(Guid accessPointId, string deviceId, string originalValue)
        {
            // The set point is chosen by value, not by steps. originalValue is parsed and scaled
            // in AdjustSetPoint, and steps is 0.
            await AdjustSetPoint(accessPointId, deviceId, 0, originalValue, true).ConfigureAwait(false);
        }

        /// <summary>
        /// This controls the explicit steps of setting the setpoint to see how Bright
        /// it goes. This is tied with releasing the daylight harvest immediately afterwards. 
        /// This is the FINAL setp of the process.
        /// </summary>
        /// <param name="accessPointId"></param>
        /// <param name="deviceId"></param>
        /// <param name="steps"></param>
        /// <returns></returns>
        public async Task Adjust(Guid accessPointId, string deviceId, int steps)
        {
            // Moves the set point by steps positions in the range option list, for example 1 or
            // -1, clamped to the first and last range option.
            await AdjustSetPoint(accessPointId, deviceId, steps, string.Empty, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the device's active and default settings, picks the new automatic set-point value,
        /// writes it into both payloads, and reports the new limits. When isSelectOption is true
        /// the value comes from originalValue and steps is ignored; otherwise steps moves from the
        /// current value and originalValue is only logged.
        /// </summary>
        private async Task AdjustSetPoint(Guid accessPointId, string deviceId, int steps, string originalValue, bool isSelectOption)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["accessPointId"] = accessPointId.ToString(),
                ["deviceId"] = deviceId,
                ["steps"] = steps.ToString(),
                ["originalValue"] = originalValue,
                ["isSelectOption"] = isSelectOption.ToString(),
            });

            var zoneDeviceId = new DeviceId(deviceId);
            ZoneDevice device = null;

            using (var vm = new GenericProgressViewModel(
                new Dictionary<NConfigProgressKeys, bool>
                {
                    [NConfigProgressKeys.DeviceProcessing] = true,
                },
                "nconfig.progress",
                accessPointId.ToString()))
            {
                // Two progress steps: one after the settings are read and one after they are
                // written.
                vm.Start(NConfigProgressKeys.DeviceProcessing, 2);

                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _) =>
                {
                // If the device does not answer while settings are read, the adjustment stops
                // after raising FailedPhotocellAdjustment, and the progress model is disposed
                // without Finish being called.
                try
                {
                    device = await client.GetZoneDeviceAsync(zoneDeviceId).ConfigureAwait(false);
                    device.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(zoneDeviceId).ConfigureAwait(false);
                    device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(zoneDeviceId).ConfigureAwait(false);
                }
                catch (NoPacketResponseReceivedException e)
                {
                    Log.Error(e.ToString());
                    NotifyError(ErrorKey.FailedPhotocellAdjustment);
                    return;
                }

                vm.IncrementProgress(NConfigProgressKeys.DeviceProcessing);

                // Uses the active settings read just above, not any payload the device object held
                // before this call.
                SettingValue setPointSetting = device.ActiveSettingsPayload.GetValues().Find(v => v.Type == SettingType.LightLevelSetPointAutomatic);

                ReadOnlyCollection<SettingOption> options = setPointSetting.Field.Options;

                int optionValue = 0;

                if (!isSelectOption)
                {
                    optionValue = setPointSetting.GetValueInt32();
                    optionValue = FindNextOptionValue(options, optionValue, steps);

                }
                else
                {
                    // originalValue is read as a decimal with the invariant culture, multiplied by
                    // 10 and truncated to int. So "2.5" matches a range option of 25, and "2.57"
                    // also becomes 25. Convert.ToDecimal throws on text that is not a number.
                    int findIndex = options.ToList().FindIndex(o =>
                    o.IsRangeValue && o.RangeValue == (int)((Convert.ToDecimal(originalValue, CultureInfo.InvariantCulture) * 10)));
                    // If no range option matches, the error is raised and nothing is written.
                    if (findIndex < 0)
                    {
                        NotifyError(ErrorKey.FailedPhotocellAdjustment);
                        return;
                    }
                    optionValue = options[findIndex].RangeValue;
                }
                
                // The same value goes into both payloads, so the active and default settings agree
                // on the set point.
                device.ActiveSettingsPayload = ModifySetting(device.ActiveSettingsPayload, SettingType.LightLevelSetPointAutomatic, optionValue);
                device.DefaultSettingsPayload = ModifySetting(device.DefaultSettingsPayload, SettingType.LightLevelSetPointAutomatic, optionValue);

                // Active settings are written before the defaults, so a failed first write skips
                // the second. Either failure is logged and raised, and the method still goes on to
                // the second progress step and the limit read.
                try
                {
                    await client.WriteActiveSettingsAsync(zoneDeviceId, device.ActiveSettingsPayload).ConfigureAwait(false);
                    await client.WriteDefaultSettingsAsync(zoneDeviceId, device.DefaultSettingsPayload).ConfigureAwait(false);
                }
                catch (NoPacketResponseReceivedException e)
                {
                    Log.Error(e.ToString());
                    NotifyError(ErrorKey.FailedPhotocellAdjustment);
                }

                vm.IncrementProgress(NConfigProgressKeys.DeviceProcessing);

                var adjustments = new Dictionary<string, AvailableSetPointAdjustments>();
                
                // CheckDeviceSetPointLimitsAsync reads the active settings again, so the reported
                // set point is the one the device holds after the write, not the locally computed
                // value.
                AvailableSetPointAdjustments availableSetPointAdjustments =
                    await CheckDeviceSetPointLimitsAsync(client, device).ConfigureAwait(false);
                
                adjustments.Add(deviceId, availableSetPointAdjustments);

                App.Respond("photocellAdjustments", adjustments);

                vm.Finish(
                    NConfigProgressKeys.DeviceProcessing,
                    ProgressState.Succeeded,
                    NConfigErrorKeys.NoErrors,
                    1);
                }, 
                _ =>
                {
                    NotifyError(ErrorKey.FailedPhotocellAdjustment);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }
    }
}
