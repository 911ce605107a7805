/*
 * Reads and changes the photocell light set point of devices in a group over a Bluetooth client,
 * then reports the options each device offers. AutoAdjust, Adjust and GetAdjustments each log an
 * analytics event and then do their device work inside OnGroupMasterOf, which hands them a client
 * for the group. Inside that session they first wake low-power devices, then handle the devices
 * one at a time and stop at the first failure. Settings read from a device are stored back on its
 * Device object, and the changed payloads are written through the client. For a request about one
 * device, the result is then sent to the caller as a "photocellAdjustments" map built by
 * GetAdjustments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using Nlss = ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class PhotocellsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<PhotocellsController>();

        public PhotocellsController(App app) : base(app)
        {
        }

        /// <summary>
        /// Only battery-powered devices that report a photocell get the wake-up hint added, with
        /// one space before it; every other device gets the message unchanged.
        /// </summary>
        private string AppendSensorWakeUpInstructionsIfNecessary(Device device, string message)
        {
            if (device.IsLinePowered)
            {
                return message;
            }

            /*
             * Battery power devices that support photocell calibration also need to be woken up
             */
            if (!device.HasPhotocell)
            {
                return message;
            }

            return $"{message} {AppResources.SensorNeedsWakingUp}";
        }

        /// <summary>
        /// Keeps those devices whose capabilities list a Photocell entry, under the same network
        /// addresses, so the result is a subset of the input. The input is a dictionary, so Add
        /// never sees a duplicate key.
        /// </summary>
        private static Dictionary<NetworkAddress, Device> FindPhotocellDevices(Dictionary<NetworkAddress, Device> zoneDevices)
        {
            var result = new Dictionary<NetworkAddress, Device>();

            foreach (var keyValuePair in zoneDevices)
            {
                var networkAddress = keyValuePair.Key;
                var device = keyValuePair.Value;

                // Capabilities are inferred with the help of the default settings, so a device
                // missing either payload cannot be checked. It is logged and left out rather than
                // counted as having no photocell.
                if (device.CapabilitiesPayload == null || device.DefaultSettingsPayload == null)
                {
                    Log.Info($"Could not check photocell feature for device: {networkAddress}");
                    continue;
                }

                var capabilityValues = device.CapabilitiesPayload.GetOrInferValues(device.DefaultSettingsPayload);
                var hasPhotocellFeature = capabilityValues.Exists(v => v.Type == CapabilityType.Photocell);

                if (hasPhotocellFeature)
                {
                    result.Add(networkAddress, device);
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the device read so that a device that does not answer still gives a result. On a
        /// NoPacketResponseReceivedException it reports the failure and returns an empty option
        /// list, with OutputLevel and CurrentSetPoint left null. Other exceptions reach the caller.
        /// </summary>
        private async Task<AvailableSetPointAdjustments> CheckSetPointLimitsAsync(Device device, String groupKey)
        {
            // Both the try path and the catch path assign this, so the default is never returned.
            AvailableSetPointAdjustments availableSetPointAdjustments = default!;

            try
            {
                availableSetPointAdjustments = await CheckDeviceSetPointLimitsAsync(device, groupKey).ConfigureAwait(false);
            }
            catch (Nlss.NoPacketResponseReceivedException exception)
            {
                AppAnalytics.TrackException(exception,
                    "Failed to check setpoint limits",
                    new Dictionary<string,string>
                    {
                        ["groupKey"] = groupKey,
                        ["deviceId"] = device.CloudId
                    },
                    memberName: nameof(CheckSetPointLimitsAsync));
                Log.Error(exception.ToString());

                availableSetPointAdjustments = new AvailableSetPointAdjustments(new List<int?>());
            }

            return availableSetPointAdjustments;
        }

        /// <summary>
        /// Opens a group master session, wakes the device, reads fresh active and default settings
        /// into the Device and saves it through Models.Devices. It then builds the result from the
        /// active settings alone.
        /// </summary>
        private async Task<AvailableSetPointAdjustments> CheckDeviceSetPointLimitsAsync(Device device, String groupKey)
        {
            // Set only as the last step of the session callback. A failed wake-up, a cancelled
            // session or an exception during the reads all leave it false.
            var successfullyReadActiveSettings = false;

            await OnGroupMasterOf(
                groupKey, 
                async client =>
                {
                    try
                    {
                        await WakeupLowPowerDevicesIfNecessary(
                            client, 
                            new List<string>{device.CloudId})
                        .ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Failed to wakeup low power devices: {e}");
                        // Returning here skips the reads, so the method returns an empty option
                        // list below instead of working from payloads that are out of date.
                        return;
                    }

                    device.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                    device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                    // The stored Device gets both payloads, so later code that reads
                    // Models.Devices sees what the device just reported.
                    await Models.Devices.UpdateAsync(device).ConfigureAwait(false);

                    successfullyReadActiveSettings = true;
                }, 
                async taskCancelled =>
                {
                    Log.Error("Could not CheckDeviceSetPointLimitsAsync");
                    successfullyReadActiveSettings = false;
                    await TaskTools.NoOp();
                });

            // An empty list with null OutputLevel and CurrentSetPoint tells the caller that
            // nothing could be read.
            if (!successfullyReadActiveSettings)
            {
                return new AvailableSetPointAdjustments(new List<int?>());
            }

            var settingValues = device.ActiveSettingsPayload.GetValues();

            var outputLevelSetting = settingValues.Find(v => v.Type == SettingType.LightOutputSens_pct);
            var currentSetPointSetting = settingValues.Find(v => v.Type == SettingType.LightSetPoint_fc);

            IReadOnlyCollection<SettingOption>? options = null;
            // When the device has no LightSetPoint_fc setting, the current set point is reported
            // as 0 rather than null, while the output level below stays null.
            var currentSetPoint = 0;
            if (currentSetPointSetting != null)
            {
                options = currentSetPointSetting.Field.Options;
                currentSetPoint = currentSetPointSetting.GetValueInt32();
            }

            int? outputLevel = default;
            if (outputLevelSetting != null)
            {
                outputLevel = outputLevelSetting.GetValueInt32();
            }

            var setPointOptionsValues = new List<int?>();
            if (options != null)
            {
                // Only range-valued options become selectable set points, and they keep the
                // device's order. For example, if the options are a non-range entry followed by
                // range values 10, 20 and 30, the list is 10, 20, 30.
                var optionsRange = options.Where(o => o.IsRangeValue).ToList();
                foreach (var optionRange in optionsRange)
                {
                    setPointOptionsValues.Add(optionRange.RangeValue);
                }
            }

            return new AvailableSetPointAdjustments(setPointOptionsValues, outputLevel, currentSetPoint);
        }
        
        /// <summary>
        /// Returns the next value in the option list based on the original value and the steps move (left = negative, right = positive).
        /// </summary>
        private static int FindNextOptionValue(IEnumerable<SettingOption> options, int originalValue, int steps)
        {
            // For example, take options [non-range, 10, 20, 30, non-range], so the range values
            // lie at indexes 1 to 3. With originalValue 20 (index 2) and steps +2, the offset is
            // 4, which is clamped to 3 and gives 30. With steps -5, the offset is -3, which is
            // clamped to 1 and gives 10.
            var optionValues = options.ToList();

            int verifiedOffset = optionValues.FindIndex(o => o.IsRangeValue);

            int endOffset = optionValues.FindLastIndex(o => o.IsRangeValue);

            // If no range option equals originalValue, FindIndex gives -1. After adding steps and
            // clamping, the result is then near the first range value; with steps +1, for example,
            // -1 becomes 0 and is clamped up to index 1.
            int offset = optionValues.FindIndex(o => o.IsRangeValue && 
                                                     o.RangeValue == originalValue);

            offset += steps;

            if (offset > endOffset)
            {
                offset = endOffset;
            }

            if (offset < verifiedOffset)
            {
                offset = verifiedOffset;
            }

            // At least one range option is needed. With none, both bounds are -1 and indexing at
            // -1 throws.
            return optionValues[offset].RangeValue;
        }

        /// <summary>
        /// Builds a new payload rather than editing the old one, keeping the original namespace and
        /// format key. Every setting of the given type is replaced, for example one per pole, and
        /// all other settings are kept as they are.
        /// </summary>
        private static SettingsPayload ModifySetting(SettingsPayload originalPayload, SettingType type, int value)
        {
            var settingValues = originalPayload.GetValues();

            for (int i = 0, len = settingValues.Count; i < len; i++)
            {
                var settingValue = settingValues[i];
                if (settingValue.Type != type)
                {
                    continue;
                }

                settingValues[i] = ReplicateWithNewValue(settingValue, value);
            }

            return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, settingValues);
        }

        private static SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
        {
            // Keeps the encoding and pole number of the original setting, so only its value
            // changes when the payload is rebuilt.
            return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
        }

        /// <summary>
        /// Turns on automatic set-point adjustment for the given devices. When only one device is
        /// given, it waits for the device to calibrate and then sends back that device's current
        /// options.
        /// </summary>
        public async Task AutoAdjust(string groupKey, List<string> deviceKeys)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["groupKey"] = groupKey,
                ["deviceCount"] = deviceKeys.Count.ToString()
            });

            // Only a single-device request waits for calibration and sends back adjustments. A
            // multi-device request ends after the writes, and any error messages are its only
            // response.
            var isIndividualAdjustment = deviceKeys.Count == 1;
            
            var wasSetpointEnablingSuccessful = true;
            
            // Reads the active settings, sets AutoSetPointAdjust to 1 and writes back only the
            // active settings; default settings are not touched here. Each failure sends its own
            // error message and returns false.
            async Task<bool> EnableAutoSetPoint(RedboxBleClient client, DeviceId deviceId, Device device)
            {
                try
                {
                    device.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(deviceId).ConfigureAwait(false);
                }
                catch (Nlss.NoPacketResponseReceivedException exception)
                {
                    AppAnalytics.TrackException(exception,
                        "Failed to read active settings",
                        new Dictionary<string,string>
                        {
                            ["groupKey"] = groupKey,
                            ["deviceId"] = device.CloudId
                        },
                        memberName: nameof(AutoAdjust));
                    Log.Error(exception.ToString());
                    RespondWithError(AppendSensorWakeUpInstructionsIfNecessary(device, AppResources.FailedToReadDevice));
                    return false;
                }

                var settingValues = device.ActiveSettingsPayload.GetValues();

                var currentSetPointSetting = settingValues.Find(v => v.Type == SettingType.LightSetPoint_fc);
                if (currentSetPointSetting is { })
                {
                    currentSetPointSetting.GetValueInt32();
                }

                // The payload is rebuilt from the settings just read, so only the auto-adjust flag
                // differs from what the device reported.
                device.ActiveSettingsPayload = ModifySetting(device.ActiveSettingsPayload, SettingType.AutoSetPointAdjust, 1);

                try
                {
                    await client.WriteActiveSettingsAsync(deviceId, device.ActiveSettingsPayload).ConfigureAwait(false);
                }
                catch (Nlss.NoPacketResponseReceivedException exception)
                {
                    AppAnalytics.TrackException(exception,
                        "Failed to write active settings",
                        new Dictionary<string,string>
                        {
                            ["groupKey"] = groupKey,
                            ["deviceId"] = device.CloudId
                        },
                        memberName: nameof(AutoAdjust));
                    Log.Error(exception.ToString());
                    RespondWithError(AppendSensorWakeUpInstructionsIfNecessary(device, AppResources.PhotocellAutoAdjustFailed));
                    return false;
                }

                return true;
            }

            await OnGroupMasterOf(
                    groupKey,
                    async client =>
                    {
                        try
                        {
                            // All requested devices are woken together before any of them is
                            // handled. If that fails, nothing is written and the flag is set
                            // false.
                            await WakeupLowPowerDevicesIfNecessary(
                                    client,
                                    deviceKeys)
                                .ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Failed to wakeup low power devices: {e}");
                            wasSetpointEnablingSuccessful = false;
                            return;
                        }

                        foreach (var deviceKey in deviceKeys)
                        {
                            var device = Models.Devices.ById(deviceKey);
                            var deviceId = device.NetworkAddress.ToDeviceId();

                            var result = await EnableAutoSetPoint(client, deviceId, device)
                                .ConfigureAwait(false);
                            // The AND keeps the flag false once any device fails. The break then
                            // stops the loop, so later devices in the list are neither read nor
                            // written.
                            wasSetpointEnablingSuccessful &= result;
                            if (!wasSetpointEnablingSuccessful)
                            {
                                break;
                            }
                        }
                    },
                    async taskCancelled =>
                    {
                        await TaskTools.NoOp();
                    })
                .ConfigureAwait(false);

            if (isIndividualAdjustment)
            {
                if (wasSetpointEnablingSuccessful)
                {
                    Log.Debug("Waiting for auto-calibration");
                    /*
                     * This is the worse case time for the auto-calibration to complete
                     *
                     * Regardless of the outcome of the calibration, the device's target set point will be
                     * set after 15 seconds.
                     *
                     * The device will take 5 seconds to transmit the outcome of the calibration and this might take longer depending on system activity.
                     *
                     * Therefore wait at most 20 seconds
                     */
                    await Task.Delay(20000).ConfigureAwait(false);

                    Log.Debug("Auto-calibration complete?");
                }

                // This runs even when enabling failed, so a single-device caller still gets the
                // device's current options, or an empty list if it cannot be read.
                await GetAdjustments(groupKey, deviceKeys.First()).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes newSetPoint into LightSetPoint_fc in both the active and the default settings of
        /// each device, stopping at the first failure. For a single device it then sends back the
        /// refreshed options.
        /// </summary>
        public async Task Adjust(string groupKey, List<string> deviceKeys, int? newSetPoint = null)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["groupKey"] = groupKey,
                ["deviceCount"] = deviceKeys.Count.ToString()
            });

            var groupNetworkAddress = Models.Groups.ById(groupKey).GroupId;

            var isIndividualAdjustment = deviceKeys.Count == 1;
            
            var wasUpdateSuccessful = true;

            // Reads both payloads fresh from the device before changing them, so the written
            // payloads start from the device's current state rather than from values stored on the
            // Device.
            async Task<bool> UpdateSettings(RedboxBleClient client, DeviceId deviceId, Device device)
            {
                try
                {
                    device.ActiveSettingsPayload = await client.ReadActiveSettingsAsync(deviceId).ConfigureAwait(false);
                    device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(deviceId).ConfigureAwait(false);
                }
                catch (Nlss.NoPacketResponseReceivedException exception)
                {
                    AppAnalytics.TrackException(exception,
                            "Failed to read settings",
                        new Dictionary<string,string>
                        {
                            ["groupKey"] = groupKey,
                            ["deviceId"] = device.CloudId
                        },
                        memberName: nameof(Adjust));
                    Log.Error(exception.ToString());
                    RespondWithError(AppendSensorWakeUpInstructionsIfNecessary(device, AppResources.PhotocellAjustmentFailed));
                    return false;
                }

                var settingValues = device.ActiveSettingsPayload.GetValues();
                var currentSetPointSetting = settingValues.Find(v => v.Type == SettingType.LightSetPoint_fc);

                if (currentSetPointSetting != null)
                {
                    currentSetPointSetting.GetValueInt32();
                }

                // A value for newSetPoint must be passed. If it is null, Value throws
                // InvalidOperationException here, after the settings have been read and before
                // anything is written.
                var adjustmentValue = newSetPoint!.Value;

                device.ActiveSettingsPayload = ModifySetting(device.ActiveSettingsPayload, SettingType.LightSetPoint_fc, adjustmentValue);
                // The same value goes into both payloads, so the active and default settings agree
                // on the set point.
                device.DefaultSettingsPayload = ModifySetting(device.DefaultSettingsPayload, SettingType.LightSetPoint_fc, adjustmentValue);

                try
                {
                    await client.WriteActiveSettingsAsync(deviceId, device.ActiveSettingsPayload).ConfigureAwait(false);
                    // The active write comes first. If the default write then fails, the active
                    // set point has already changed on the device, but the method still reports
                    // failure.
                    await client.WriteDefaultSettingsAsync(deviceId, device.DefaultSettingsPayload, true).ConfigureAwait(false);
                }
                catch (Nlss.NoPacketResponseReceivedException exception)
                {
                    AppAnalytics.TrackException(exception,
                        "Failed to write settings",
                        new Dictionary<string,string>
                        {
                            ["groupKey"] = groupKey,
                            ["deviceId"] = device.CloudId
                        },
                        memberName: nameof(Adjust));
                    Log.Error(exception.ToString());
                    RespondWithError(AppendSensorWakeUpInstructionsIfNecessary(device, AppResources.PhotocellAjustmentFailed));
                    return false;
                }
                return true;
            }

            // Runs before the group master session opens, so it finishes before any device is
            // woken or read.
            await RediscoverDeviceConfigurationIfChanged(groupKey)
                .ConfigureAwait(false);

            await OnGroupMasterOf(
                    groupKey,
                    async client =>
                    {
                        try
                        {
                            await WakeupLowPowerDevicesIfNecessary(
                                client,
                                deviceKeys)
                                .ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Failed to wakeup low power devices: {e}");
                            wasUpdateSuccessful = false;
                            return;
                        }

                        foreach (var deviceKey in deviceKeys)
                        {
                            var device = Models.Devices.ById(deviceKey);
                            var deviceId = device.NetworkAddress.ToDeviceId();

                            var result = await UpdateSettings(client, deviceId, device)
                                .ConfigureAwait(false);
                            // As in AutoAdjust, the first device that fails ends the loop and
                            // leaves the remaining devices unchanged.
                            wasUpdateSuccessful &= result;
                            if (!wasUpdateSuccessful)
                            {
                                break;
                            }
                        }
                    },
                    async taskCancelled =>
                    {
                        await TaskTools.NoOp();
                    })
                .ConfigureAwait(false);

            if (isIndividualAdjustment)
            {
                await GetAdjustments(groupKey, deviceKeys.First()).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Always responds once, even when the device could not be read; in that case its entry
        /// holds an empty option list.
        /// </summary>
        public async Task GetAdjustments(string groupKey, string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["groupKey"] = groupKey,
                ["deviceId"] = deviceKey
            });

            var device = Models.Devices.ById(deviceKey);

            var availableSetPointAdjustments = await CheckSetPointLimitsAsync(device, groupKey).ConfigureAwait(false);

           // The map is keyed by the caller's device key, so the receiver can tell which device
           // the options belong to.
           var photocellAdjustments = new Dictionary<string,AvailableSetPointAdjustments>
            {
                { deviceKey, availableSetPointAdjustments}
            };

           Respond("photocellAdjustments", photocellAdjustments);
        }

        /// <summary>
        /// Holds the result sent back for one device. A read that fails gives an empty list with
        /// both numbers null. A read that succeeds fills CurrentSetPoint, which is 0 when the
        /// device has no set-point setting, and leaves OutputLevel null when the device reports no
        /// output level.
        /// </summary>
        public class AvailableSetPointAdjustments
        {
            public int? OutputLevel { get; set; }
            public int? CurrentSetPoint { get; set; }
            public List<int?> SetPointOptionList { get; set; }

            public AvailableSetPointAdjustments(List<int?> setPointOptionList,
                int? outputLevel = null,
                int? currentSetPoint = null)
            {
                OutputLevel = outputLevel;
                CurrentSetPoint = currentSetPoint;
                SetPointOptionList = setPointOptionList;
            }
        }
    }
}
