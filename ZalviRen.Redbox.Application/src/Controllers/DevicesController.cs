/*
 * Handles front-end requests that change a device's grid position or its user label. A device is
 * found in Models.Devices by its CloudId, and the change is saved with UpdateAsync. UpdateLabel
 * picks one of three write paths from the device's state: the active-state client, the BLE master
 * of the device's group, or a direct BLE connection after waiting for the device to appear or
 * wake. The label is saved only when a write callback sets labelChanged. Early exits and
 * cancellations answer with RespondAccessPointsFree.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Threading;
using ZalviRen.Redbox.Application.Messages;
using System.Collections.Generic;
using ZalviRen.Utils.Logging;
using NLaVersion = ZalviRen.Redbox.Application.Enums.AirApiVersion;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class DevicesController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<DevicesController>();

        public DevicesController(App app) : base(app) { }

        public async Task UpdateCoordinates(string deviceKey, int x, int y)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>() { { "deviceId", deviceKey }, { "coordinates", $"{x}, {y}" } });

            // First throws if no device has this key, and then nothing is updated.
            var device = Models.Devices.First(d => d.CloudId == deviceKey);
            device.GroupCoordinates = new GridCoordinates(x, y);
            await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a 40-second scan for the device's network address and registers it with App so it
        /// can be cancelled by its Guid. It then asks the front end to show the switch or sensor
        /// wake-up prompt, and returns the scanned device or null if the wait is cancelled.
        /// </summary>
        async Task<RedboxDevice> WaitForBatteryDeviceWakeUp(ZalviRen.Redbox.Application.Models.ApplicationTypes.Device device)
        {
            var cts = new CancellationTokenSource();
            var deviceTask = Ble.WaitForScanResponseDevice(sr => device.NetworkAddress == sr.NetworkAddress, cts.Token, 40000/* 40 seconds */);
            Guid taskId = App.RegisterCancellableTask(deviceTask, cts);
            var deviceKeys = new[] { device.CloudId };
            var wakeUpRoute = DeviceWakeUpRouteFromType(device.IsSwitch ? BatteryDeviceType.Switch : BatteryDeviceType.Sensor);
            try
            {
                // The scan task already exists when the prompt is sent, so a device that wakes
                // right away can still be caught.
                Respond(wakeUpRoute, new DeviceInfoListAndGuid(deviceKeys, taskId));
                return await deviceTask.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            finally
            {
                // In finally, so the prompt is closed whether the device was found, cancelled or
                // failed.
                Respond("device:gotWakeUp");
            }
        }

        public async Task UpdateLabel(string deviceKey, string label)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>() { { "deviceId", deviceKey } });

            // A null or whitespace-only label is turned into an empty label, which clears the
            // stored one.
            if (string.IsNullOrWhiteSpace(label))
            {
                label = string.Empty;
            }

            var device = Models.Devices.First(d => d.CloudId == deviceKey);
            bool labelChanged = false;

            // Devices older than V2 get no write at all, and their stored label stays as it was.
            if (device.nLaApiVersion < NLaVersion.V2)
            {
                RespondAccessPointsFree();
                return;
            }

            // Commissioned devices other than switches are written through the network. Switches
            // and uncommissioned devices need a direct BLE connection.
            if (device.IsCommissioned && !device.IsSwitch)
            {
                if (IsClientInActiveState)
                {
                    // These are local connections going through the SensorApi client, which can only have one connection at a time.
                    // No need to assert that the target device is attached to the our active state.
                    // If there is no active state connection, we know this device is attached to a local Access Point.
                    try
                    {
                        await ActiveStateClient.WriteUserLabelAsync(device.NetworkAddress.ToDeviceId(), label).ConfigureAwait(false);
                        labelChanged = true;
                    }
                    catch(Exception ex)
                    {
                        // The failure is tracked and logged, not rethrown, so UpdateLabel returns
                        // without saving the label.
                        AppAnalytics.TrackException(ex, "Failed to update device label", new Dictionary<string, string>() { { "deviceKey", deviceKey },
                                { "label", label }});
                        Log.Debug(ex.ToString());
                    }
                }
                else
                {
                    // These are connections only possible over BLE, which is easier because we begin a
                    // BLE connection just to the master device, and then the other devices act as slaves
                    await OnGroupMasterOf(device.GroupCloudId,
                        async client =>
                        {
                            await client.WriteUserLabelAsync(device.NetworkAddress.ToDeviceId(), label).ConfigureAwait(false);
                            labelChanged = true;
                        },
                        taskCanceled =>
                        {
                            RespondAccessPointsFree();
                            return TaskTools.NoOp();
                        }
                    ).ConfigureAwait(false);
                }
            }
            else
            {
                if (IsClientInActiveState)
                {
                    // Any active-state connection is dropped before the direct BLE path is used.
                    await DisconnectFromActiveState().ConfigureAwait(false);
                }

                RedboxDevice redboxDevice = await (device.IsLinePowered ?
                    WaitForGroupedDevice(device) :
                    WaitForBatteryDeviceWakeUp(device)
                ).ConfigureAwait(false);
                // A null result comes from a cancelled wake-up wait, and it ends the request
                // without saving.
                if (redboxDevice == null)
                {
                    RespondAccessPointsFree();
                    return;
                }
                await Ble.WithConnectionTo(redboxDevice,
                    async client =>
                    {
                        // The device on the other end of this connection is the target itself, so
                        // it is addressed by RedboxConnectedId rather than by its network address.
                        await client.WriteUserLabelAsync(DeviceId.RedboxConnectedId, label).ConfigureAwait(false);
                        labelChanged = true;
                    },
                    taskCanceled =>
                    {
                        RespondAccessPointsFree();
                        return TaskTools.NoOp();
                    }
                ).ConfigureAwait(false);
            }

            // Set only after a write completes, so failed or cancelled writes leave the saved
            // label unchanged.
            if (labelChanged)
            {
                device.Label = label;
                await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
            }
        }
    }
}
