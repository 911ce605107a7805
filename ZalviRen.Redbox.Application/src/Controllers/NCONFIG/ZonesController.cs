/*
 * Reads the zone devices behind an nConfig access point over BLE and sends each one to the app as
 * it is discovered, then reports that discovery is complete and sends the behaviors and tracking
 * channels rebuilt from the device list; it can also reset every device to factory defaults. Both
 * public methods open a GenericProgressViewModel tied to the access point and do their work inside
 * Ble.WithConnectionToNConfig with the current PIN code. Each closes its progress step as
 * Succeeded, as Partial when some devices failed, or as Failed from the cancel callback. Get keeps
 * failed device ids in FailedDevices, while the reset path uses a local list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.NConfig;
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Redbox.Application.Enums.NConfig;
using ZalviRen.Redbox.Application.Exceptions;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Models.ViewModels.nConfig;
using ZalviRen.Utils.Threading;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    /// <summary>
    /// <para>Discovers the devices behind an nConfig access point and reports each
    /// device, the discovery completion and the reconstructed behaviors.</para>
    /// </summary>
    public class ZonesController : BaseController
    {
        private NioBtClient client;
        /// <summary>
        /// Shared by Get and the event handlers it attaches; Get replaces it at the start of each
        /// call.
        /// </summary>
        private List<DeviceId> FailedDevices { get; set; } = new List<DeviceId>();
        private static readonly ILog Log = LogProvider.For<AccessPointsController>();

        public ZonesController(App app) : base(app) { }

        public async Task Get(Guid accessPointId)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { "accessPointId", accessPointId.ToString() }
            });

            // Cleared here so that the Partial or Succeeded result and the failure list in Finish
            // only cover this discovery run.
            FailedDevices = new List<DeviceId>();

            var progressStates = new Dictionary<NConfigProgressKeys, bool>
            {
                { NConfigProgressKeys.ReadDeviceSettings, true }
            };
            using (var vm = new GenericProgressViewModel(progressStates, "nconfig.progress", accessPointId.ToString()))
            {
                // Declared outside the callbacks so the cancel callback can report the count known
                // so far; it stays 0 if cancellation comes before the access point reports its
                // device count.
                var deviceCount = 0;

                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, nConfigDevice) =>
                {
                    // configure device count, progress allocated according to device count
                    deviceCount = nConfigDevice.DeviceCount;
                    // The progress total is the device count the access point reports, and each
                    // added zone device advances it by one step.
                    vm.Start(NConfigProgressKeys.ReadDeviceSettings, deviceCount);

                    // when collection is updated, incremnt the counter assuming we 
                    // partion by deviceCount
                    client.DiscoveryDeviceCountMismatch += (sender, e) =>
                    {
                        // A count mismatch throws from the handler without adding any device to
                        // FailedDevices.
                        throw new Exception("Zone discovery failed");
                    };
                    client.DiscoverFailed += (sender, e) =>
                    {
                        // The failing device id is stored before the throw, so a later Finish can
                        // list it.
                        FailedDevices.Add(e.DestinationID);
                        throw new Exception("Zone discovery failed");
                    };
                    client.ZoneDevices.CollectionChanged += (sender, e) =>
                    {
                        // The nConfig device's serial id is sent as the group id, and each device
                        // is forwarded before progress is advanced.
                        SendDeviceData(nConfigDevice.SerialId.ToString(), accessPointId, e);
                        vm.IncrementProgress(NConfigProgressKeys.ReadDeviceSettings);
                    };

                    var devices = await client.GetZoneDevicesAsync(reconnect: true, badSyncDetection: false).ConfigureAwait(false);

                    var result = new
                    {
                        accessPointId,
                    };
                    // Only the access point id is sent, and it goes out before the behaviors are
                    // rebuilt.
                    App.Respond("nconfig.zone:discoveryComplete", result);

                    var behaviors = NConfigBehaviors.ReconstructBehaviors(devices.ToList());
                    var trackingChannels = NConfigBehaviors.GetTrackingChannels(devices.ToList());

                    // A single failure is enough for Partial; for example, 1 failed device out of
                    // 8 gives Partial with a total of 8.
                    var progressState = FailedDevices.Count > 0 ? ProgressState.Partial : ProgressState.Succeeded;
                    vm.Finish(NConfigProgressKeys.ReadDeviceSettings, progressState, NConfigErrorKeys.FailedToRetrieveDeviceInfo, deviceCount, FailedDevices);
                    // send behaviors
                    Respond("behaviors:updated", new
                    {
                        serialId = nConfigDevice.SerialId.ToString(),
                        behaviors,
                        trackingChannels,
                    });
                }, (taskCancelled) =>
                {
                    // Cancellation reports the discovery error first and then closes progress as
                    // Failed with whatever count and failures were gathered; NoOp supplies the
                    // task the callback must return.
                    NotifyError(Enums.NConfig.ErrorKey.FailedDeviceDiscovery);
                    vm.Finish(NConfigProgressKeys.ReadDeviceSettings, ProgressState.Failed, NConfigErrorKeys.FailedToRetrieveDeviceInfo, deviceCount, FailedDevices);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only the first item of each collection change is sent, so every change is treated as
        /// adding one device.
        /// </summary>
        private void SendDeviceData(string groupId, Guid accessPointId, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                var device = new
                {
                    groupId,
                    accessPointId,
                    device = e.NewItems[0]
                };
                // If this raises InvalidDeviceDataException, the device is reported as an alert
                // instead of as device data.
                App.Respond("nconfig.zone:device", device);
            }
            catch (InvalidDeviceDataException ex)
            {
                Log.Error(ex.Message);
                var discoveredDevice = (ZoneDevice)e.NewItems[0];
                // Builds id-model, adding -label only when the user label is non-empty; for
                // example, a label of Lobby gives id-model-Lobby, and an empty label drops the
                // last part.
                var discoveryErrorData = $"{(discoveredDevice.DeviceId)}-{discoveredDevice.ModelName}" + (string.IsNullOrEmpty(discoveredDevice.UserLabel) ? "" : $"-{discoveredDevice.UserLabel}");
                var alertData = new
                {
                    type = "error",
                    content = $"Device {discoveryErrorData} read failed. Discovery is aborted.",
                    location = "discovery"
                };
                App.Respond("alert", alertData);
            }
        }

        public async Task RestoreFactoryDefaultsAsync(Guid accessPointId)
        {
            var progressStates = new Dictionary<NConfigProgressKeys, bool>
            {
                { NConfigProgressKeys.DeviceProcessing, true },
            };
            using (var vm = new GenericProgressViewModel(progressStates, "nconfig.progress", accessPointId.ToString()))
            {
                // A local list, so resets do not share failure state with Get.
                var failedDevices = new List<DeviceId>();


                await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode, async (client, _device) =>
                {
                    var devices = await client.GetZoneDevicesAsync(false).ConfigureAwait(false);
                    // The device count from this read sets the progress total for the reset loop.
                    int totalPossibleProgress = devices.Count();

                    // set up progress
                    vm.Start(NConfigProgressKeys.DeviceProcessing, totalPossibleProgress);

                    foreach (var device in devices)
                    {
                        // Only NoPacketResponseReceivedException is caught per device; any other
                        // exception leaves the loop.
                        try
                        {
                            // latest version of connectivity apps set component ni here -1, applying 
                            // to all NIs
                            await client.RestoreFactorySettingsAsync(device.DeviceId, false).ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException)
                        {
                            // The device is counted as failed and the loop goes on, with progress
                            // still advanced so it reaches the total.
                            failedDevices.Add(device.DeviceId);
                        }

                        // update progress
                        vm.IncrementProgress(NConfigProgressKeys.DeviceProcessing);
                    }

                    // Partial when at least one device did not answer the reset; otherwise
                    // Succeeded.
                    var progressState = failedDevices.Count > 0 ? ProgressState.Partial : ProgressState.Succeeded;
                    vm.Finish(NConfigProgressKeys.DeviceProcessing, progressState, NConfigErrorKeys.FailedToResetDevice, totalPossibleProgress, failedDevices);
                }, (taskCancelled) =>
                {
                    // On cancellation the step is closed as Failed with the connect error key,
                    // without a device count or failure list.
                    vm.Finish(NConfigProgressKeys.DeviceProcessing, ProgressState.Failed, NConfigErrorKeys.FailedToConnect);
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
        }
    }
}
