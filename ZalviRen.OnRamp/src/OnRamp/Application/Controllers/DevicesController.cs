/*
 * Handles device requests against an App: making a device identify itself, emailing the log,
 * reading user labels for a zone and writing new ones. Each method reaches the hardware through a
 * client from the App, either the last used client or one fetched by access point id. Results go
 * back only through App.Respond messages named by string keys, not through return values. Label
 * writing reports progress after each device through NotifyProgress and ends by sending the labels
 * read back from the devices.
 */
using System;
using System.Linq;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.Foundation.BluetoothLE;
using System.Collections.Generic;
using Conditions;
using System.Threading.Tasks;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Comm;

namespace ZalviRen.OnRamp.Application.Controllers
{
    public class DevicesController : Interfaces.IController
    {
        private App App { get; set; }

        public DevicesController(App app)
        {
            App = app;
        }

        /// <summary>
        /// Looks the device up among the last used client's zone devices by comparing its id as a
        /// string. First throws if no device matches, and that exception is not caught here.
        /// </summary>
        public async Task Curtsy(string deviceId)
        {
            try
            {
                App.TrackEvent(string.Format("Curtsy device {0}", deviceId), null);
                var devices = await App.LastUsedClient.GetZoneDevicesAsync(true, false).ConfigureAwait(false);
                ZoneDevice zoneDevice = devices.First(d => d.DeviceId.ToString() == deviceId);

                // A device with both a photocell and dimming is skipped without any error.
                // GetLabels uses the same rule to mark such devices as not supporting identify.
                if (zoneDevice.HasPhotocell && zoneDevice.IsDimmable)
                    return;
                
                await App.LastUsedClient.CurtsyOutputDeviceManuallyAsync(deviceId, zoneDevice.ActiveSettingsPayload);
            }
            catch (ConnectionFailureException)
            {
                App.RespondWithError("Device did not respond to 'identify' request.");
            }
            finally
            {
                // Sent on every exit path, including the early return and failures, so the caller
                // can always end its curtsy state.
                App.Respond("device:endCurtsy", null);
            }
        }

        /// <summary>
        /// Any failure is reduced to one generic error message. Success sends no response.
        /// </summary>
        public void SendLog()
        {
            try
            {
                App.SendEMail();
            }
            catch (Exception)
            {
                App.RespondWithError("Send log failed");
            }
        }

        public async Task GetLabels(Guid accessPointId)
        {
            // Shows the spinner before the client fetch and device read, and hides it again before
            // the labels are sent.
            App.Respond("devices:updateShowSpinner", new { spinning = true, zone = accessPointId });
            var client = await App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);

            var devices = await client.GetZoneDevicesAsync(true, false);

            List<GroupLabel> deviceList = new List<GroupLabel>();
            // The first group always holds the access point's own device, with its label read
            // through the same client. It is marked as not supporting identify.
            deviceList.Add(new GroupLabel
            {
                ModelName = "Nio-BT",
                DeviceCount = 1,
                Devices = new List<DeviceLabel>()
            });
            deviceList[0].Devices.Add(new DeviceLabel { DeviceId = App.GetDeviceId(accessPointId), IsIdentitySupport = false });
            var labelForZone = deviceList[0].Devices[0];
            var label = await client.ReadUserLabelAsync(deviceList[0].Devices[0].DeviceId);
            labelForZone.Label = label;
            foreach (ZoneDevice device in devices)
            {
                // Groups devices by model name in first-seen order. For example, models X, Y, X
                // give groups Nio-BT(1), X(2), Y(1). A zone device whose model is "Nio-BT" joins
                // the first group.
                var modelExist = deviceList.FirstOrDefault(grp => grp.ModelName == device.ModelName);
                if (modelExist == null)
                {
                    modelExist = new GroupLabel
                    {
                        DeviceCount = 1,
                        ModelName = device.ModelName,
                        Devices = new List<DeviceLabel>()
                    };
                    deviceList.Add(modelExist);
                }
                else
                {
                    modelExist.DeviceCount++;
                }

                var deviceItem = new DeviceLabel
                {
                    DeviceId = device.DeviceId.ToString(),
                    IsIdentitySupport = device.HasOutput && (!device.HasPhotocell || !device.IsDimmable),
                    Label = device.UserLabel
                }; modelExist.Devices.Add(deviceItem);
            }
            App.Respond("devices:updateShowSpinner", new { spinning = false, zone = accessPointId });
            App.Respond("labelsLoded", new { zone = accessPointId, devices = deviceList });
        }

        public async Task UpdateLabelNames(Guid accessPointId, Dictionary<string, string> deviceLabelsList, List<string> previouslySuccessfulDevices)
        {
            App.TrackEvent(string.Format("Update Label names in Zone {0}", accessPointId), null);
            App.TrackEvent(string.Format("deviceLabelsList in Zone {0}", deviceLabelsList), null);
            App.TrackEvent(string.Format("previouslySuccessfulDevices in Zone {0}", previouslySuccessfulDevices), null);

            var client = await App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);

            List<string> failedDevices = new List<string>();
            List<string> successfulDevices = new List<string>();
            bool discoveryFailed = false;
            // Only devices that have not already succeeded count toward progress. For example, 5
            // labels with 2 previous successes gives a total of 3.
            int totalProgress = deviceLabelsList.Count - previouslySuccessfulDevices.Count;
            int currentProgress = 0;
            Dictionary<string, string> updatedDeviceLabelsList = new Dictionary<string, string>();

            foreach (var device in deviceLabelsList)
            {
                try
                {
                    // Each new label is written and then read back. Only the value read back goes
                    // into the final response, so a device that throws on either step is listed as
                    // failed and left out.
                    if (!previouslySuccessfulDevices.Contains(device.Key))
                    {
                        await client.WriteUserLabel(device.Key, device.Value);
                        var Label = await client.ReadUserLabelAsync(device.Key);
                        updatedDeviceLabelsList.Add(device.Key, Label);
                        successfulDevices.Add(device.Key);
                    }
                }
                catch (Exception)
                {
                    failedDevices.Add(device.Key);
                }
                // Steps 1/3, 2/3 and 3/3 produce 33, 66 and 100 percent. The guard stops the count
                // from passing the total when previous successes include keys that are not in the
                // dictionary.
                if (!previouslySuccessfulDevices.Contains(device.Key) && currentProgress < totalProgress)
                    NotifyProgress(accessPointId, ++currentProgress, totalProgress, failedDevices, successfulDevices, discoveryFailed);
            }
            // This final notice reports completion even if no steps ran. A total of zero or less is
            // reported as 1 of 1, because NotifyProgress requires a positive total.
            NotifyProgress(accessPointId, Math.Max(totalProgress, 1), Math.Max(totalProgress, 1), failedDevices, successfulDevices, discoveryFailed);
            // The final response follows half a second after the completion notice.
            await Task.Delay(500);
            App.Respond("zone:updateDeviceLabelNames", new { zone = accessPointId, zoneId = client.AccessPointId.ToString(), devices = updatedDeviceLabelsList });
        }

        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices, bool discoveryFailed)
        {
            // Throws when the total is zero or negative, which is why callers pass at least 1.
            Condition.Requires(totalProgressPossible, nameof(totalProgressPossible)).IsGreaterThan(0);

            var completed = currentProgress == totalProgressPossible;
            // Integer division truncates, so 2 of 3 gives 66. Completed is set only when the
            // current step equals the total.
            var progressPercent = (currentProgress * 100) / totalProgressPossible;
            App.Respond("changeDeviceLabels:progressSaving", new
            {
                zone = accessPointId,
                completed,
                progressPercent,
                discoveryFailed,
                failedDevices = failedDevices,
                successfulDevices = successfulDevices,
            });
        }
    }
}
