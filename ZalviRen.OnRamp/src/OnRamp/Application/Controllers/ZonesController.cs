/*
 * Runs zone device work for one access point, namely connecting, discovering devices and restoring
 * factory defaults, and reports each step to the front end through App.Respond under named events.
 * Get connects, hooks the client's mismatch, failure and new-device events, runs discovery and
 * then announces that discovery is complete. The client field holds the most recently connected
 * client, and the event handlers read it when they fire. RestoreFactoryDefaultsAsync discovers the
 * devices again, resets each one that is not already reset and reports percentage progress after
 * every device.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.OnRamp.Application.Interfaces;
using ZalviRen.nLight.SensorNet.Devices;
using Conditions;
using Newtonsoft.Json;

#endregion

using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.OnRamp.Application.Controllers
{
    public class ZonesController : IController
    {
        /// <summary>
        /// Replaced by each Get or RestoreFactoryDefaultsAsync call; the handlers read
        /// AccessPointId from whichever client is stored here when the event fires.
        /// </summary>
        private AccessPointClient client = null;

        private App App { get; set; }

        public ZonesController(App app)
        {
            App = app;
        }

        public async Task Get(Guid accessPointId)
        {
            App.TrackEvent(string.Format("Connect to access point {0}", accessPointId.ToString()));
            try
            {
                // A user reset returns silently, a connection failure turns the spinner off, and
                // any other error only reports a message; none of them reach the discovery step.
                client = await App.GetAccessPointClientAsync(accessPointId).ConfigureAwait(false);
            }
            catch (ConnectionAbortedException)
            {
                // ConnectionAbortedException is thrown when the client connection is reset by the user
                // If the client connection is reset, just return and don't try to discover devices.
                return;
            }
            catch (ConnectionFailureException)
            {
                App.RespondWithError("Failed to establish a BLE connection");
                // Uses the requested access point id, because the awaited assignment failed.
                var showSpinner = new { state = false, accessPointId = accessPointId };
                App.Respond("zone:updateShowSpinner", showSpinner);
                return;
            }
            catch (Exception)
            {
                App.RespondWithError("Failed to discover devices");
                return;
            }

			// Each Get adds another subscription to the returned client, so repeated calls on the
			// same client deliver each event once per subscription.
			client.DiscoveryDeviceCountMismatch += DiscoveryDeviceCountMismatchHandler;
			client.DiscoverFailed += DiscoverFailedChangedHandler;
            client.ZoneDevices.CollectionChanged += (sender, e) =>
            {
                // Only the first added item of each change is reported.
                var responseParameters = new { accessPointId = accessPointId, zoneDevice = e.NewItems[0] };
                App.Respond("zone:device", responseParameters);
            };

            try
            {
                // A TaskCanceledException is swallowed and a ConnectionFailureException raises an
                // alert; in both cases the code still continues to the discovery-complete message
                // below.
                await client.GetZoneDevicesAsync(true).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Don't do anything if this exception is thrown. Just let the discovery complete message get handled.
            }
            catch (ConnectionFailureException)
            {
                var response = new {returnCode = "error", message = "Device discovery failed", description = "non-discovery"};
                App.Respond("alert", response);
            }

            var responseWithId = new { accessPointId = accessPointId };
            App.Respond("zone:discoveryComplete", responseWithId);
            // The logged device list comes from App.LastUsedClient, not from the client field.
            App.FireLogData("zone:discoveryComplete", JsonConvert.SerializeObject(App.LastUsedClient.ZoneDevices, Formatting.Indented));
        }

		void DiscoveryDeviceCountMismatchHandler(object sender, EventArgs e)
		{
			var response = new { returnCode = "error", message = "Device discovery failed. Accesspoint may be updating the device data. Check the connection and re-discover", description = "discovery"};
			App.Respond("alert", response);

			// Turns the spinner off for the access point of the client that is stored when the
			// event arrives.
			var showSpinner = new { state = false, accessPointId = client.AccessPointId };
			App.Respond("zone:updateShowSpinner", showSpinner);
		}

		void DiscoverFailedChangedHandler(object sender, DeviceDiscoveryEventArgs e)
		{
            var response = new { returnCode = "error", message = "The device " + e.Message + " discovery failed. Check the device and re-discover", description = "discovery" };
			App.Respond("alert", response);

			var showSpinner = new { state = false, accessPointId = client.AccessPointId };
			App.Respond("zone:updateShowSpinner", showSpinner);
		}

        /// <summary>
        /// previouslySuccessfulDevices holds device ids as strings, so a retry can skip devices
        /// that were already reset.
        /// </summary>
        public async Task RestoreFactoryDefaultsAsync(Guid accessPointId, List<string> previouslySuccessfulDevices)
        {
            client = await App.GetAccessPointClientAsync(accessPointId).ConfigureAwait(false);
            var devices = await client.GetZoneDevicesAsync(true).ConfigureAwait(false);
            int totalPossibleProgress = devices.Count();
            int currentProgress = 0;
            List<string> failedDevices = new List<string>();
            List<string> successDevice = new List<string>();

            foreach (var device in devices)
            {
                try
                {
                    // A skipped device is still added to the success list and counted toward
                    // progress.
                    if (!previouslySuccessfulDevices.Contains(device.DeviceId.ToString()))
                    {
                        await client.RestoreFactorySettingsAsync(device.DeviceId).ConfigureAwait(false);
                    }

                    successDevice.Add(device.DeviceId.ToString());
                }
                catch (NoPacketResponseReceivedException)
                {
                    // Only a missing packet response marks a device as failed; any other exception
                    // ends the whole loop and propagates.
                    failedDevices.Add(device.DeviceId.ToString());
                }

                currentProgress++;
                NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successDevice);
            }

            // An empty zone has nothing to reset, and is reported complete at once.
            if (totalPossibleProgress == 0)
            {
                // Without this call an empty zone would never send a complete message, because the
                // loop never runs.
                NotifyProgress(accessPointId, 1, 1, failedDevices, successDevice);
            }
        }

        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successDevice)
        {
            NotifyProgress(accessPointId, currentProgress, totalProgressPossible, failedDevices, successDevice, false);
        }

        private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices, bool discoveryFailed)
        {
            // Guards the division below; a zero total would otherwise throw.
            totalProgressPossible.Requires("totalProgressPossible").IsGreaterThan(0);
            bool complete = currentProgress == totalProgressPossible;
            // Integer percentage, truncated: after 1 of 3 devices it gives 33, and after 3 of 3 it
            // gives 100 with complete set to true.
            int progress = currentProgress * 100 / totalProgressPossible;

            var parameters = new
            {
                accessPointId = accessPointId,
                complete = complete,
                progress = progress,
                discoveryFailed = discoveryFailed,
                deviceFailed = failedDevices,
                deviceSuccess = successfulDevices
            };

            App.Respond("factoryReset:progressSaving", parameters);
        }
    }
}
