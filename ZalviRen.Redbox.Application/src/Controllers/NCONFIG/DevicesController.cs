/*
 * Runs device requests for a Bluetooth-connected access point: making one device curtsy,
 * collecting user labels grouped by model, and writing new labels back. Each operation opens a
 * session through Ble.WithConnectionToNConfig with the current PIN code and works inside its
 * connected callback. Results go back to the app as App.Respond messages named by strings, and the
 * cancellation callback sends whatever message closes the matching UI state. UpdateLabelNames
 * keeps per-call success and failure lists that it hands to NotifyProgress on every step.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Type;
using ZalviRen.Redbox.Application.Enums.NConfig;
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
    public class DevicesController : BaseController
    {
        public DevicesController(App app) : base(app)
        {
        }

        #region Devices
        /// <summary>
        /// The device list is read first because the curtsy call needs the matching device's
        /// ActiveSettingsPayload. Only ConnectionFailureException is turned into the
        /// FailedDeviceIdentify error.
        /// </summary>
        public async Task Curtsy(Guid accessPointId, string deviceId)
        {
            AppAnalytics.TrackEvent(properties: new Dictionary<string, string> { { "accessPointId", accessPointId.ToString() }, { "deviceId", deviceId } });

            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode,
                async (client, nConfigDevice) =>
                {
                    var zoneDeviceId = new nLight.Ids.DeviceId(deviceId);
                    try
                    {
                        var devices = await client.GetZoneDevicesAsync(true, false).ConfigureAwait(false);
                        var zoneDevice = devices.First(d => d.DeviceId == zoneDeviceId);
                        await client.CurtsyOutputDeviceAsync(zoneDeviceId, zoneDevice.ActiveSettingsPayload);
                    }
                    catch (global::ZalviRen.Foundation.BluetoothLE.ConnectionFailureException ex)
                    {
                        NotifyError(ErrorKey.FailedDeviceIdentify);
                    }
                    finally
                    {
                        // Runs after success and after the caught failure, so device:endCurtsy is
                        // sent on both paths; the cancellation callback sends it too.
                        App.Respond("device:endCurtsy");
                    }
                },
                taskCancelled =>
                {
                    App.Respond("device:endCurtsy");
                    return TaskTools.NoOp();
                }, false, false).ConfigureAwait(false);
        }

        public void SendLog()
        {
            App.SendEMail();
        }

        /// <summary>
        /// The spinner is switched on before connecting and switched off on both the completed and
        /// the cancelled path.
        /// </summary>
        public async Task GetLabels(Guid accessPointId)
        {
            App.Respond("devices:updateShowSpinner", new { showSpinner = true, accessPointId = accessPointId });

            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode,
                async (client, nConfigDevice) =>
                {
                    var devices = await client.GetZoneDevicesAsync(true, false);
                    var deviceList = new List<GroupLabel>();

                    // The first group always holds the connected device itself, under a fixed
                    // model name, with its SerialId as id, identify marked unsupported, and a
                    // label read directly from it.
                    deviceList.Add(new GroupLabel() { ModelName = "Nio-BT", DeviceCount = 1, Devices = new List<DeviceLabel>() });
                    deviceList[0].Devices.Add(new DeviceLabel() { DeviceId = nConfigDevice.SerialId, IsIdentitySupport = false });
                    deviceList[0].Devices[0].Label = await client.ReadUserLabelAsync(deviceList[0].Devices[0].DeviceId);


                    // Groups zone devices by ModelName and counts them. Example: models A, A, B
                    // give groups Nio-BT(1), A(2), B(1); a zone device whose model name equals the
                    // fixed first name joins that group and raises its count to 2.
                    foreach (var device in devices)
                    {
                        var deviceLabel = deviceList.FirstOrDefault(grp => grp.ModelName == device.ModelName);
                        if (deviceLabel == null)
                        {
                            deviceLabel = new GroupLabel() { DeviceCount = 1, ModelName = device.ModelName, Devices = new List<DeviceLabel>() };
                            deviceList.Add(deviceLabel);
                        }
                        else
                        {
                            deviceLabel.DeviceCount = deviceLabel.DeviceCount + 1;
                        }

                        var devcieInformation = new DeviceLabel() { DeviceId = device.DeviceId, IsIdentitySupport = device.CanCurtsy, Label = device.UserLabel };

                        deviceLabel.Devices.Add(devcieInformation);
                    }
                    App.Respond("devices:updateShowSpinner", new { showSpinner = false, accessPointId = accessPointId });
                    // Sent only after the spinner is cleared, with groups in first-seen order.
                    App.Respond("labelsLoded", new { accessPointId = accessPointId, deviceList = deviceList });
                },
                taskCancelled =>
                {
                    App.Respond("devices:updateShowSpinner", new { showSpinner = false, accessPointId = accessPointId });
                    return TaskTools.NoOp();
                }, false, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes each label whose key is not in previouslySuccessfulDevices, then reads it back.
        /// Any exception puts the key in failedDevices and the loop goes on with the next device;
        /// discoveryFailed is never set here, so it is always reported as false.
        /// </summary>
        public async Task UpdateLabelNames(Guid accessPointId, Dictionary<string, string> deviceLabelsList, List<string> previouslySuccessfulDevices)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>() { { "accessPointId", accessPointId.ToString() } });

            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode,
                async (client, nConfigDevice) =>
                {
                    List<string> failedDevices = new List<string>();
                    List<string> successfulDevices = new List<string>();
                    Boolean discoveryFailed = false;
                    // Counts only devices still to be written. Example: 5 labels with 2 already
                    // done gives 3.
                    var totalProgress = deviceLabelsList.Count - previouslySuccessfulDevices.Count;
                    var currentProgress = 0;

                    Dictionary<string,string> updatedDeviceLabelsList = new Dictionary<string, string>();

                    foreach (var device in deviceLabelsList)
                    {
                        var zoneDeviceId = new nLight.Ids.DeviceId(device.Key);
                        try
                        {
                            if (!previouslySuccessfulDevices.Contains(device.Key))
                            {
                                await client.WriteUserLabel(zoneDeviceId, device.Value);
                                var value = await client.ReadUserLabelAsync(zoneDeviceId);
                                // The value read back from the device, not the requested text, is
                                // what gets reported to the app.
                                updatedDeviceLabelsList.Add(device.Key, value);
                                successfulDevices.Add(device.Key);
                            }
                        }
                        catch (DeviceConfigReadWriteException ex)
                        {
                            failedDevices.Add(device.Key);
                        }
                        catch (Exception ex)
                        {
                            failedDevices.Add(device.Key);                            
                        }
                        // Only passes over devices still to be written advance progress, so the
                        // total is reached with the last of them.
                        if (!previouslySuccessfulDevices.Contains(device.Key) && currentProgress < totalProgress)
                            NotifyProgress(accessPointId, ++currentProgress, totalProgress, failedDevices, successfulDevices, discoveryFailed);
                    }
                    // Keeps the divisor above zero for NotifyProgress. Example: when every device
                    // was already done, totalProgress is 0, so the final report is 1 of 1, which
                    // is 100% and completed.
                    var finalProgress = Math.Max(totalProgress, 1);
                    NotifyProgress(accessPointId, finalProgress, finalProgress, failedDevices, successfulDevices, discoveryFailed);

                    // The updated labels are sent 500 ms after the final progress report.
                    await Task.Delay(500);                    
                    App.Respond("zone:updateDeviceLabelNames", new { accessPointId = accessPointId, nLIGHTZoneAccessPoint = client.AccessPointId.ToString(), deviceLabelsList = updatedDeviceLabelsList });
                },
                taskCancelled =>
                {
                    return TaskTools.NoOp();
                }, false, false).ConfigureAwait(false);
        }

        private static readonly ILog Log = LogProvider.For<DevicesController>();

        /// <summary>
        /// Builds one progress message from the counts and the current success and failure lists. A
        /// total of zero or less fails the precondition check. The percentage is truncated by the
        /// int cast (2 of 3 gives 66). saveCompleted is true only when the current count equals the
        /// total.
        /// </summary>
        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices, Boolean discoveryFailed)
        {
            totalProgressPossible.Requires(nameof(totalProgressPossible)).IsGreaterThan(0);
            var saveCompleted = currentProgress == totalProgressPossible;
            var percentProgress = (int)((double)currentProgress * 100 / totalProgressPossible);
            App.Respond("changeDeviceLabels:progressSaving",
                new { accessPointId, saveCompleted = saveCompleted, percentProgress = percentProgress, discoveryFailed = discoveryFailed, failedDevices, successfulDevices });
        }

        #endregion
    }
}
