/*
 * Discovers dimmable devices in an access point's zone and saves high- and low-end trim levels to
 * their master settings. GetCurrentTrimDevices lists the candidate devices for the client through
 * a "trimsInit" response. SaveTrim picks target devices either by serial or by the encoding of
 * their LowEndTrim value, and DeviceSettingsPlan rewrites their master settings payloads. SaveTrim
 * then writes each payload and reads each device's settings back, reporting through
 * "trimLevels:progressSaving". CurrentProgress and TotalPossibleProgress are instance state shared
 * by the write and read phases, so SaveTrim must reset them before either phase runs.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.OnRamp.Application.Interfaces;
using Conditions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
namespace ZalviRen.OnRamp.Application.Controllers
{
    /// <summary>
    /// Every response goes out through the App passed in. The progress counters live on the
    /// instance, so two saves running at once on the same controller would share one count.
    /// </summary>
    public class TrimLevelsController : IController
    {
        private App App { get; set; }
        /// <summary>
        /// Step counter for the current save. It is reset to zero by SaveTrim and raised by one per
        /// device in each of the write and read phases.
        /// </summary>
        private int CurrentProgress { get; set; }
        /// <summary>
        /// Set by SaveTrim to twice the number of selected devices, one step for writing and one
        /// for reading each device.
        /// </summary>
        private int TotalPossibleProgress { get; set; }
        public TrimLevelsController(App app)
        {
            App = app;
        }
        private void NotifyProgressDiscoveryFailed(Guid accessPointId)
        {
            // Reporting 1 of 1 makes the response complete at 100 percent, with both device lists
            // empty and discoveryFailed set.
            NotifyProgress(accessPointId, 1, 1, new List<string>(), new List<string>(), true);
        }
        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices)
        {
            // Used during the write phase, when no success list has been built yet. It sends an
            // empty success list and discoveryFailed as false.
            NotifyProgress(accessPointId, currentProgress, totalProgressPossible, failedDevices, new List<string>(), false);
        }
        //Updated Progress method. This inlcudes successful devices and if discovery has failed.
        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices, bool discoveryFailed)
        {
            // A total of zero would divide by zero on the percentage line below, so the Conditions
            // guard throws first.
            Condition.Requires(totalProgressPossible, "totalProgressPossible").IsGreaterThan(0);

            // The save counts as complete only when the counter lands exactly on the total. A
            // counter that passes the total is never reported as complete.
            var isComplete = currentProgress == totalProgressPossible;
            // Integer division truncates the percentage. For example, 3 of 8 steps gives 300 / 8 =
            // 37.
            int calculatedProgress = (100 * currentProgress) / totalProgressPossible;
            App.Respond("trimLevels:progressSaving", new
            {
                accessPointId = accessPointId,
                isComplete = isComplete,
                progress = calculatedProgress,
                discoveryFailed = discoveryFailed,
                failedDevices = failedDevices,
                successfulDevices = successfulDevices
            });
        }
        /// <summary>
        /// Raises the shared counter once for every device, including those skipped because their
        /// write failed, so the counter always ends the read phase at the total. Reads run one
        /// device at a time. A failed read adds nothing to failedDevices; it only makes the result
        /// false.
        /// </summary>
        private async Task<bool> ReadSettingsAsync(Dictionary<string, ZoneDevice> zoneDevices, Guid accessPointId, List<string> failedDevices, List<string> successfulDevices)
        {
            bool allSuccessful = true;
            foreach (ZoneDevice device in zoneDevices.Values)
            {
                ++CurrentProgress;
                // The step that reaches the total is not reported here, so SaveTrim's final
                // notification is the only one that reports completion.
                if (CurrentProgress != TotalPossibleProgress)
                {
                    NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices, successfulDevices, false);
                }
                // failedDevices holds DeviceId strings, the same form as the dictionary keys, so a
                // device whose write failed is not read back.
                if (!failedDevices.Contains(device.DeviceId.ToString()))
                {
                    // The &= keeps the result false once any read has failed, while the remaining
                    // devices are still read.
                    allSuccessful &= await ReadDeviceSettingsAsync(device).ConfigureAwait(false);
                }
            }
            return allSuccessful;
        }
        /// <summary>
        /// Reads the default settings, master settings and model name/date code payloads in that
        /// order, and stores each one on the device as it arrives. A missing response returns
        /// false, but any payload read before it stays assigned. Other exceptions propagate to the
        /// caller.
        /// </summary>
        private async Task<bool> ReadDeviceSettingsAsync(ZoneDevice device)
        {
            // Uses the client App used last, not one passed in. It relies on SaveTrim having just
            // obtained the client for this access point.
            AccessPointClient client = App.LastUsedClient;
            string deviceId = device.DeviceId.ToString();

            try
            {
                device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(client.GetDeviceId(deviceId)).ConfigureAwait(false);
                device.MasterSettingsPayload = await client.ReadMasterSettingsAsync(client.GetDeviceId(deviceId)).ConfigureAwait(false);
                device.ModelNameAndDateCodePayload = await client.ReadModelNameAndDateCodeAsync(client.GetDeviceId(deviceId)).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes each device's rewritten master settings payload in sequence. Failures are
        /// appended to the list passed in, and that same list is returned.
        /// </summary>
        private async Task<List<string>> WriteSettingsAsync(Dictionary<string, ZoneDevice> zoneDevices, List<string> failedDevices, Guid accessPointId)
        {
            AccessPointClient client = App.LastUsedClient;
            foreach (var entry in zoneDevices)
            {
                var deviceId = entry.Key;
                var device = entry.Value;
                // Counted before the failure check, so devices that are skipped still advance the
                // write phase by one step.
                ++CurrentProgress;
                if (!failedDevices.Contains(deviceId))
                {
                    try
                    {
                        await client.WriteMasterSettingsAsync(client.GetDeviceId(deviceId), device.MasterSettingsPayload).ConfigureAwait(false);
                    }
                    catch (NoPacketResponseReceivedException)
                    {
                        // The device is recorded as failed, and the loop continues with the next
                        // device instead of stopping the save.
                        failedDevices.Add(deviceId);
                    }
                    // Sent only for devices that were attempted. With the counter at 2 of 6, for
                    // example, the response reports 33 percent.
                    NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices);

                }
            }
            return failedDevices;
        }
        public async Task GetCurrentTrimDevices(Guid accessPointId)
        {
            var client = await App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);

            ZoneDevice[] devicesInZone;
            try
            {
                devicesInZone = await client.GetZoneDevicesAsync().ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                // The client receives only this error, with no "trimsInit" response.
                App.RespondWithError("Failed to retrieve device information");
                return;
            }
            // Keeps supported, dimmable devices that have no photocell. The responses send this
            // filtered sequence.
            var dimDevices = devicesInZone.Where(d => d.IsDimmable && d.IsSupported && d.IsDimmable && !d.HasPhotocell);

            var zoneDevices = new Dictionary<string, ZoneDevice>();
            foreach (var device in dimDevices)
            {
                zoneDevices[device.DeviceId.ToString()] = device;
            }


            App.Respond("trimsInit", new
            {
                accessPointId = accessPointId,
                zoneDevices = dimDevices
            });
        }
        /// <summary>
        /// Maps a setting type to the integer value it should be given.
        /// </summary>
        private class SettingsPlan : Dictionary<SettingType, int>
        {
            public SettingsPlan() { }
            public SettingsPlan(Dictionary<SettingType, int> settingsPlan) : base(settingsPlan)
            {
            }
        }
        private class DeviceSettingsPlan : Dictionary<string, Dictionary<DataFieldNamespace, SettingsPlan>>
        {
            /// <summary>
            /// Entries whose screenID is "s1" target the single device keyed by their serial. Every
            /// other entry applies to each device in aDict whose HighEndTrim encoding matches the
            /// entry's voltage type. The plan is created once and updated by each TrimSettings
            /// call, so a later entry starts from the values left by an earlier one.
            /// </summary>
            public void ApplyTrimLevels(ref Dictionary<string, ZoneDevice> aDict, TrimLevelDevices[] aTrimDevice)
            {
                var commonSettingsPlan = GetTrimSettings();
                foreach (var tDevice in aTrimDevice)
                {
                    if (tDevice.screenID.Equals("s1", StringComparison.OrdinalIgnoreCase))
                    {
                        // The serial must be a key of aDict, or the indexer throws.
                        var device = aDict[tDevice.serialID];
                        if (device.DeviceId.ToString() == tDevice.serialID)
                        {
                            device.MasterSettingsPayload = TrimSettings(device.MasterSettingsPayload, commonSettingsPlan, Convert.ToInt32(tDevice.maxValue), Convert.ToInt32(tDevice.minValue), tDevice.voltageType);
                        }
                    }
                    else
                    {
                        foreach (KeyValuePair<string, ZoneDevice> kp in aDict)
                        {
                            // Here the devices are matched by their HighEndTrim encoding, whereas
                            // SaveTrim selected them by their LowEndTrim encoding. v1 matches
                            // LowVoltage, v2 matches Pcd and v3 matches Digital.
                            if (tDevice.voltageType.Equals("v1", StringComparison.OrdinalIgnoreCase))
                            {
                                var device = kp.Value;
                                // Find returns null when the payload has no HighEndTrim value, and
                                // the device is then left unchanged.
                                if (device.MasterSettingsPayload.GetValues().Find(v => v.Type == SettingType.HighEndTrim)?.Encoding.ToString().Equals("HighEndTrim_LowVoltage", StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    device.MasterSettingsPayload = TrimSettings(device.MasterSettingsPayload, commonSettingsPlan, Convert.ToInt32(tDevice.maxValue), Convert.ToInt32(tDevice.minValue), tDevice.voltageType); ;
                                }
                            }
                            else if (tDevice.voltageType.Equals("v2", StringComparison.OrdinalIgnoreCase))
                            {
                                var device = kp.Value;
                                // The same null-safe match as above, for the Pcd encoding.
                                if (device.MasterSettingsPayload.GetValues().Find(v => v.Type == SettingType.HighEndTrim)?.Encoding.ToString().Equals("HighEndTrim_Pcd", StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    device.MasterSettingsPayload = TrimSettings(device.MasterSettingsPayload, commonSettingsPlan, Convert.ToInt32(tDevice.maxValue), Convert.ToInt32(tDevice.minValue), tDevice.voltageType);
                                }
                            }
                            else if (tDevice.voltageType.Equals("v3", StringComparison.OrdinalIgnoreCase))
                            {
                                var device = kp.Value;
                                // The same null-safe match as above, for the Digital encoding.
                                if (device.MasterSettingsPayload.GetValues().Find(v => v.Type == SettingType.HighEndTrim)?.Encoding.ToString().Equals("HighEndTrim_Digital", StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    device.MasterSettingsPayload = TrimSettings(device.MasterSettingsPayload, commonSettingsPlan, Convert.ToInt32(tDevice.maxValue), Convert.ToInt32(tDevice.minValue), tDevice.voltageType);
                                }
                            }
                        }
                    }
                }
            }       
            /// <summary>
            /// Walks the payload's values and swaps each one whose type is in the plan for a copy
            /// carrying the plan's value. Other values stay as they were. The result is built with
            /// the original namespace and format key. For example, with v2, highEndTrim 90 and
            /// lowendTrim 10, the HighEndTrim value becomes 90, LowEndTrim becomes 10, and other
            /// settings are unchanged.
            /// </summary>
            private static SettingsPayload TrimSettings(SettingsPayload originalPayload, SettingsPlan newValues, int highEndTrim, int lowendTrim, string voltageType)
            {
                var originalValues = originalPayload.GetValues();
                for (int i = 0; i < originalValues.Count; ++i)
                {
                    var originalValue = originalValues[i];
                    if (newValues.ContainsKey(originalValue.Type))
                    {
                        // This comparison is case-sensitive, unlike the matching in
                        // ApplyTrimLevels. An entry with "V1" is still applied there, but it
                        // writes whatever values the plan already holds, which are 100 and 7 on a
                        // fresh plan.
                        if(voltageType == "v1" || voltageType == "v2" || voltageType == "v3")
                        {
                            if (originalValue.Type == SettingType.HighEndTrim)
                            {
                                // The entry's values are written into the shared plan itself, so
                                // they carry over to later calls.
                                newValues[originalValue.Type] = highEndTrim;
                            }
                            if(originalValue.Type == SettingType.LowEndTrim)
                            {
                                newValues[originalValue.Type] = lowendTrim;
                            }
                        }

                        originalValues[i] = ReplicateWithNewValue(originalValue, newValues[originalValue.Type]);
                    }
                }

                return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, originalValues);
            }
            /// <summary>
            /// Keeps the original encoding and pole number, so only the numeric value changes.
            /// </summary>
            private static SimpleSettingValue ReplicateWithNewValue(SettingValue settingValue, int newValue)
            {
                return new SimpleSettingValue(settingValue.Encoding, settingValue.PoleNumber, newValue);
            }
            /// <summary>
            /// Default values, 100 for high-end trim and 7 for low-end trim, in a new plan for each
            /// call.
            /// </summary>
            private static SettingsPlan GetTrimSettings()
            {

                return new SettingsPlan
                {
                    {SettingType.HighEndTrim, 100 },
                    {SettingType.LowEndTrim, 7 },
                };
            }
        }
        /// <summary>
        /// Devices listed in previouslySuccessfulDevices are left out, so a repeated save only
        /// covers devices that have not yet succeeded. The progress responses carry the write
        /// results, then the read-back phase, then a final complete notice.
        /// </summary>
        public async Task SaveTrim(Guid accessPointId, TrimLevelDevices[] trimDevice, List<string> previouslySuccessfulDevices)
        {
            App.TrackEvent($"Save changes to OnRamp Zone {accessPointId}");
            var client = await App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);

            ZoneDevice[] devicesPresentInZone;
            try
            {
                devicesPresentInZone = await client.GetZoneDevicesAsync().ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException)
            {
                // Failing to list the zone is reported as a completed save with discoveryFailed
                // set.
                NotifyProgressDiscoveryFailed(accessPointId);
                return;
            }
            var zoneDevices = new Dictionary<string, ZoneDevice>();
            try
            {
                foreach (TrimLevelDevices tDevice in trimDevice)
                {
                    List<ZoneDevice> aDevice = new List<ZoneDevice>();
                    // An entry without a serial selects every matching device by voltage type
                    // instead of naming one device.
                    if (String.IsNullOrEmpty(tDevice.serialID))
                    {
                        switch (tDevice.voltageType)
                        {
                            case "v1":
                                // This is a two-stage filter. It first keeps supported devices
                                // whose master payload has a LowEndTrim value, so the Find in the
                                // second stage cannot return null. It then keeps those whose
                                // LowEndTrim encoding is LowEndTrim_LowVoltage.
                                var deviceLowVltage = devicesPresentInZone.Where(dev => dev.IsSupported && dev.MasterSettingsPayload != null && dev.MasterSettingsPayload.GetValues().Find(val => val != null && val.Type == SettingType.LowEndTrim) != null).ToList();
                                if (deviceLowVltage != null)
                                {
                                    aDevice = deviceLowVltage.Where(dev => dev.MasterSettingsPayload.GetValues().Find(val => val != null && val.Type == SettingType.LowEndTrim).Encoding.ToString() == "LowEndTrim_LowVoltage").ToList();
                                }
                                break;
                            case "v2":
                                var deviceLowPcd = devicesPresentInZone.Where(dev => dev.IsSupported && dev.MasterSettingsPayload != null && dev.MasterSettingsPayload.GetValues().Find(val => val != null && val.Type == SettingType.LowEndTrim) != null).ToList();
                                if (deviceLowPcd != null)
                                {
                                    aDevice = deviceLowPcd.Where(dev => dev.MasterSettingsPayload.GetValues().Find(val => val != null && val.Type == SettingType.LowEndTrim).Encoding.ToString() == "LowEndTrim_Pcd").ToList();
                                }
                                break;
                            case "v3":
                                var deviceLowDig = devicesPresentInZone.Where(dev => dev.IsSupported && dev.MasterSettingsPayload != null && dev.MasterSettingsPayload.GetValues().Find(val => val != null && val.Type == SettingType.LowEndTrim) != null).ToList();
                                if (deviceLowDig != null)
                                {
                                    aDevice = deviceLowDig.Where(dev => dev.MasterSettingsPayload.GetValues().Find(val => val != null && val.Type == SettingType.LowEndTrim).Encoding.ToString() == "LowEndTrim_Digital").ToList();
                                }
                                break;
                        }
                        if (aDevice != null)
                        {
                            foreach (ZoneDevice device in aDevice)
                            {
                                // The key check lets several entries select the same device while
                                // adding it only once.
                                if (!zoneDevices.ContainsKey(device.DeviceId.ToString()) && !previouslySuccessfulDevices.Contains(device.DeviceId.ToString()))
                                {
                                    zoneDevices.Add(device.DeviceId.ToString(), device);
                                }
                            }
                        }
                    }
                    else
                    {
                        var device = devicesPresentInZone.FirstOrDefault(val => val.DeviceId.ToString() == tDevice.serialID);

                        if (previouslySuccessfulDevices.Contains(device.DeviceId.ToString()))
                        {
                            continue;
                        }
                        // Only supported devices are added on the by-serial path.
                        if (!zoneDevices.ContainsKey(device.DeviceId.ToString()) && device.IsSupported)
                        {
                            zoneDevices.Add(device.DeviceId.ToString(), device);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while selecting devices ends the save without sending a progress
                // response.
                return;
            }
            var deviceSettingsPlan = new DeviceSettingsPlan();
            
            try
            {
                // Each device costs two steps. With 3 devices the total is 6, so the write phase
                // ends at 3, which is 50 percent.
                TotalPossibleProgress = zoneDevices.Count * 2;
                CurrentProgress = 0;
                List<string> failedDevices = new List<string>();

                deviceSettingsPlan.ApplyTrimLevels(ref zoneDevices, trimDevice);

                // Write failures are returned in the same list, and that list also controls which
                // devices are read back.
                failedDevices = await(WriteSettingsAsync(zoneDevices, failedDevices, accessPointId)).ConfigureAwait(false);

                List<string> successfulDevices = new List<string>();
                // A selected device counts as successful when its write did not fail. A later read
                // failure does not remove it from this list.
                foreach (KeyValuePair<string, ZoneDevice> entry in zoneDevices)
                {
                    var deviceId = entry.Key;
                    if (!failedDevices.Contains(deviceId))
                    {
                        successfulDevices.Add(deviceId);
                    }
                }

                //Notify the user that all writes have completed and indicate which writes were successful.
                //Then move on to the reads.
                NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices, successfulDevices, false);

                // If any read fails, the counter is set to the total. The final notification
                // therefore reports completion whatever the read results were.
                if (!await(ReadSettingsAsync(zoneDevices, accessPointId, failedDevices, successfulDevices).ConfigureAwait(false)))
                {
                    CurrentProgress = TotalPossibleProgress;
                }


                // The counter equals the total at this point, so this response sends isComplete as
                // true and progress as 100.
                NotifyProgress(accessPointId, CurrentProgress, TotalPossibleProgress, failedDevices, successfulDevices, false);
            }
            catch (NoPacketResponseReceivedException)
            {
                // A missing response that escapes either phase is reported in the same way as a
                // failed discovery.
                NotifyProgressDiscoveryFailed(accessPointId);
            }
        }
    }
}
