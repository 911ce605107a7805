using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Behaviors.NConfig;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Utils.Threading;
using Conditions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    public class PhotoSensorOffsetsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<PhotoSensorOffsetsController>();

        public PhotoSensorOffsetsController(App app) : base(app)
        {
        }

        public async Task GetOffsetDevices(Guid accessPointId, DeviceId photocellId, int pole)
        {
            App.Respond("photosensorOffset:updateShowSpinner", new { show = true, accessPointId = accessPointId });

            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode,
                async (client, _) =>
                {
                    var devicesList = await client.GetZoneDevicesAsync(true, false).ConfigureAwait(false);
                    List<PhotosensorOffset> dualZoneDevices = new List<PhotosensorOffset>();

                    // Behaviors are rebuilt from this device list, so each access point shows its own.
                    NConfigBehaviors.GetBehaviors(devicesList);

                    // Find behaviors related to device selected
                    List<BehaviorGroup> photocellBehaviors = NConfigBehaviors.Behaviours.FindAll(p => p.Poles.ContainsKey(photocellId));
                    foreach (var behaviorGroup in photocellBehaviors)
                    {
                        // Find device id related to device selected
                        var deviceBehavior = behaviorGroup.Poles.FirstOrDefault(p => p.Key == photocellId);
                        // The photocell must govern the requested pole in this group, and
                        // daylighting must be enabled for this photocell, before any fixture is
                        // listed.
                        if (deviceBehavior.Value.Contains(pole))
                        {
                            // if daylighten is enabled, get behavior values
                            if (behaviorGroup.Behaviors.Values.FirstOrDefault(q => q.isDaylightEnabled && q.BroadcastId == photocellId) != null)
                            {
                                foreach (var deviceItem in behaviorGroup.Poles)
                                {
                                    // Ignore dimming values for photocell device and select only devices that can be dimmed
                                    ZoneDevice device = devicesList.FirstOrDefault(dvc => dvc.DeviceId != deviceBehavior.Key && !dvc.HasPhotocell && dvc.HasOutput && dvc.DeviceId == deviceItem.Key);
                                    // A device is taken on its first match only. A fixture that
                                    // appears in several behavior groups therefore yields one set
                                    // of pole entries.
                                    if (device != null && !dualZoneDevices.Exists(p => p.DeviceId == device.DeviceId))
                                    {
                                        for (int poleIndex = 0; poleIndex < device.PoleCount; poleIndex++)
                                        {
                                            var ophotosensorItem = new PhotosensorOffset()
                                            {
                                                DeviceId = device.DeviceId,
                                                DisplayName = device.ModelName + " " + device.DeviceId,
                                                DeviceModelName = device.ModelName,
                                            };

                                            if (device.PoleCount > 1)
                                                ophotosensorItem.DisplayName += " P" + (poleIndex + 1);

                                            ophotosensorItem.Pole = poleIndex + 1;
                                            ophotosensorItem.IsIdentity = device.CanCurtsy;

                                            // A pole is listed only when the device reports a
                                            // dual-zone dimming value for it, so devices without
                                            // that setting add nothing.
                                            var dualzoneItem = device.DefaultSettingsPayload.GetValues().FirstOrDefault(p => p.Type == SettingType.DualZoneDimming && p.PoleNumber == poleIndex + 1);
                                            if (dualzoneItem != null)
                                            {
                                                var selectedItem = dualzoneItem.Field.Options.FirstOrDefault(p => p.BinaryValue == dualzoneItem.GetValueInt32());
                                                // Option texts are read as a number followed by one
                                                // trailing character, e.g. "30%" becomes 30. A text
                                                // that does not parse throws inside the connection
                                                // callback.
                                                int val = System.Convert.ToInt32(selectedItem.Text.Remove(selectedItem.Text.Length - 1, 1));
                                                ophotosensorItem.DimValue = val;

                                                dualZoneDevices.Add(ophotosensorItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    App.Respond("photosensorOffset:updateShowSpinner", new { show = false, accessPointId = accessPointId });
                    // send to vue offset items
                    App.Respond("photosensorOffset:updateOffsetDevicesList", dualZoneDevices);
                },
                taskCancelled =>
                {
                    App.Respond("photosensorOffset:updateShowSpinner", new { show = false, accessPointId = accessPointId });
                    App.RespondWithError("Device discovery failed");
                    return TaskTools.NoOp();
                },
                deferDisconnect: false,
                useLongPair: false
            ).ConfigureAwait(false);
        }

        public async Task SaveOffsetDevices(Guid accessPointId, string photocellId, int pole, List<PhotosensorOffset> offsetChanges, List<DeviceId> previouslySuccessfulDevices)
        {
            // Connect to NConfig
            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode,
                async (client, _) =>
                {
                    var devices = await client.GetZoneDevicesAsync(true, false).ConfigureAwait(false);

                    // On a retry pass, progress is counted against the entries still to be written
                    // rather than against the whole change list. This lets the percentage
                    // reach 100 when only the remainder is written.
                    int totalPossibleProgress = previouslySuccessfulDevices.Count == 0 ?
                        offsetChanges.Count : offsetChanges.Count(o => !previouslySuccessfulDevices.Contains(o.DeviceId));
                    int currentProgress = 0; List<DeviceId> successfulDevices = new List<DeviceId>(); List<DeviceId> failedDevices = new List<DeviceId>();

                    foreach (var offsetItem in offsetChanges)
                    {
                        var device = devices.FirstOrDefault(dvc => dvc.DeviceId == offsetItem.DeviceId);
                        // Parse D25 setting value for the new dimming value
                        var r = SettingsHelper.GetDualZoneSettings((int)GetBinaryOffset(offsetItem.DimValue, device.DefaultSettingsPayload.GetValues().FirstOrDefault(p => p.Type == SettingType.DualZoneDimming)));

                        // Save only if device have not successfully saved previously
                        if (previouslySuccessfulDevices != null && !previouslySuccessfulDevices.Contains(device.DeviceId))
                        {
                            try
                            {
                                // Set original value to modified value
                                device.DefaultSettingsPayload = GetDefaultSettings(device.DefaultSettingsPayload, r, offsetItem.Pole);
                                // The rebuilt payload is stored on the device before writing.
                                // Later entries for other poles of the same device then start from
                                // it instead of the stale values.
                                await client.WriteDefaultSettingAsync(device.DeviceId, device.DefaultSettingsPayload, true).ConfigureAwait(false);
                                if (!failedDevices.Contains(device.DeviceId))
                                    successfulDevices.Add(device.DeviceId);
                            }
                            catch (NoPacketResponseReceivedException)
                            {
                                // Packects sometimes fail. A retry solves it most of the times but put it in a retry list to execute on a second pass if failures keep happening.
                                failedDevices.Add(device.DeviceId);
                                successfulDevices.RemoveAll(d => d == device.DeviceId);
                            }

                            // Progress counts every attempt, including failures, so wasSuccessful
                            // only means every attempt has finished.
                            currentProgress++;
                            NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
                        }
                    }
                },
                taskCancelled =>
                {
                    App.RespondWithError("Photocell auto-adjust failed");
                    return TaskTools.NoOp();
                },
                deferDisconnect: false,
                useLongPair: false
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Matches the option whose text is the value plus "%", e.g. 40 matches "40%". This is the
        /// inverse of the parse used when listing.
        /// </summary>
        private int GetBinaryOffset(int dimValue, SettingValue settingValue)
        {
            // Get value from setting value
            var selectedItem = settingValue.Field.Options.FirstOrDefault(p => p.Text == dimValue + "%");
            return selectedItem.BinaryValue;
        }

        /// <summary>
        /// Only dual-zone settings of the given pole are replaced. Every other setting keeps its
        /// original value, and namespace and format key are carried over unchanged.
        /// </summary>
        private static SettingsPayload GetDefaultSettings(SettingsPayload originalPayload, SettingsPlan newValues, int pole)
        {
            List<SettingValue> newSettings = originalPayload.GetValues();

            for (int i = 0; i < newSettings.Count; i++)
            {
                var item = newSettings[i];
                if (item.Encoding == SettingEncoding.DualZone && item.PoleNumber == pole)
                    newSettings[i] = (SettingValue)SettingsHelper.ReplicateWithNewValue(item, newValues[item.Type]);
            }

            var newPayload = SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, newSettings);

            return newPayload;
        }

        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<DeviceId> failedDevices, List<DeviceId> successfulDevices)
        {
            // The divisor must be positive. An empty change list on a first pass gives zero here,
            // but no entries are iterated, so this is never reached with it.
            Condition.Requires(totalProgressPossible, "totalProgressPossible").IsGreaterThan(0);

            bool wasSuccessful = currentProgress == totalProgressPossible;
            // Integer percentage that truncates, e.g. 2 of 3 gives 66.
            int progressPercent = (100 * currentProgress) / totalProgressPossible;

            App.Respond("photosensorOffset:progressSaving", new
            {
                accessPointId = accessPointId,
                wasSuccessful = wasSuccessful,
                percentComplete = progressPercent,
                hasError = false,
                failedDevices = failedDevices,
                successfulDevices = successfulDevices
            });
        }
    }
}
