/*
 * Runs the repeater-status troubleshooting flow for a group and reports each device's result back
 * to the client. The current handler first runs device discovery when any group device lacks
 * repeater support, then re-checks that support. It then pings each device in turn over the active
 * client, guarded by the shared IsActiveStateClientBusy flag. The obsolete variant pings only
 * repeater-capable devices, optionally while discovery is still running. It stores its results in
 * the shared report by device name and reports progress through a view model. Both clear the busy
 * flag in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Redbox.Application.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class GroupsController : BaseController
    {
        /*
         * Client                       Redbox
         * |                                      
         * |-troubleshooting:checkRepeaterStatus--->|              Checks repeater status for all
         * |                                      |              the devices in a selected group.
         * |<-------------------------------------|              Status updates are sent as the
         * |-devices:repeaterStatus { u   }           Cloud Id    tests complete for each device.
         * |<-------------------------------------|
         * |-devices:repeaterStatus { u   }           Cloud Id
         * |<-------------------------------------|
         * |-troubleshooting:
         *      checkRepeaterStatusComplete-------->|           Alerts the caller that the devices
         * |<-------------------------------------|           statuses have been collected.
         * |                                      |
         */
        public async Task TroubleshootingCheckRepeaterStatus(string groupKey)
        {
            // Takes a snapshot of the group's devices; the same objects are checked again after
            // discovery. For an empty group All yields true, so discovery is skipped and nothing
            // is pinged.
            List<Device> devices = Models.Groups.ById(groupKey).Devices.ToList();
            bool supportsRepeater = devices.All(d => d.SupportsNLaRepeater);

            Func<Device, Task> pingDevice = async device =>
            {
                string cloudId = device.CloudId;

                try
                {
                    // A successful ping reports its payload under this device's cloud ID; any
                    // exception goes to the catch.
                    NetworkPingPayload payload = await ActiveStateClient.NetworkPing(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                    RespondWithDeviceRepeaterStatus(cloudId, payload);
                }
                catch (Exception)
                {
                    // A lost BLE link is rethrown rather than reported as a failure for one
                    // device. The loop in pingDevices then stops at this device, and the remaining
                    // devices get no status.
                    if (Ble.IsDisconnected)
                    {
                        throw new BleConnectionFailureException("BLE Disconnected");
                    }

                    // Any other failure still produces a status message, with a null payload
                    // standing for no ping result.
                    RespondWithDeviceRepeaterStatus(cloudId, null);
                }
            };

            Func<Task> pingDevices = async () =>
            {
                // When another action holds the client, the pings are skipped without any message,
                // and the handler still goes on to the completion response.
                if (IsActiveStateClientBusy) return;

                IsActiveStateClientBusy = true;

                try
                {
                    // Devices are pinged one at a time, each awaited before the next, so only one
                    // ping is outstanding on the client.
                    foreach (var device in devices)
                    {
                        await pingDevice(device).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown, so the completion response at the end of
                    // the handler is still sent.
                    Log.Error($"Unexpected error while retrieving repeater status: {ex}");
                }
                finally
                {
                    IsActiveStateClientBusy = false;
                }
            };

            async Task<bool> CheckGroupDevicesRepeaterStatusAsync()
            {
                if (!supportsRepeater)
                {
                    // Announces a discovery pass, which runs because at least one device lacks
                    // repeater support.
                    Respond("groupDevices:discoverDevices");

                    var progress = new Dictionary<string, bool>
                    {
                        {"deviceProgression", true},
                    };

                    using (var vm = new GenericProgressViewModel(progress, "groupDevices:discoverDevicesProgress", groupKey))
                    {
                        int devicesCompleted = 0;
                        // The counter is pre-incremented, so with 4 devices the first callback
                        // reports 1 of 4 and the fourth reports 4 of 4. The success flag is
                        // ignored.
                        Action<string, bool> onDeviceDiscovered = (deviceKey, success) =>
                            vm.SetProgress("deviceProgression", ++devicesCompleted, devices.Count);

                        try
                        {
                            await DiscoverGroup(groupKey, true,
                                (fClient, fDevice, fDeviceId) => DiscoverGroupDeviceConfigurationAsync(fClient, fDevice, fDeviceId),
                                onDeviceDiscovered, client: ActiveStateClient).ConfigureAwait(false);
                        }
                        finally
                        {
                            // Sent in finally so the client learns discovery ended even when
                            // DiscoverGroup throws. That exception then skips the ping step and
                            // the completion response.
                            Respond("groupDevices:discoverDevicesCompleted");
                        }
                    }

                    // Re-evaluated on the same Device instances, so any support flags changed
                    // during discovery are picked up.
                    supportsRepeater = devices.All(d => d.SupportsNLaRepeater);
                }

                if (supportsRepeater)
                {
                    await pingDevices().ConfigureAwait(false);
                }
                else
                {
                    Log.Info("Cancel repeater status check, group does not have full repeater support after discovery");
                    // Lack of support is reported as an error instead of per-device statuses.
                    RespondWithError(AppResources.CannotCheckRepeaterStatus);
                }

                return supportsRepeater;
            }

            await CheckGroupDevicesRepeaterStatusAsync().ConfigureAwait(false);
            // Completion is requested whether the pings ran, were skipped because the client was
            // busy, or the group lacked support.
            RespondIfNoStateChangeActionsAlreadyRunning("repeaterStatusComplete");
        }

        [Obsolete("OLD PROTOCOL: This endpoint is for backwards progress reports only.")]
        public async Task TroubleshootingCheckRepeaterStatusB(string groupKey, bool andSilentDiscovery)
        {
            // Unlike the current flow, a busy client ends this call with no response at all.
            if (IsActiveStateClientBusy) return;

            IsActiveStateClientBusy = true;

            try
            {
                report.Clear(); // Clear the device status results from the previous refresh

                // Only repeater-capable devices are pinged in the non-discovery path. This array's
                // length is also the progress total in both paths.
                Device[] linePoweredDevices = Models.Groups.ById(groupKey).Devices.Where(d => d.SupportsNLaRepeater).ToArray();

                var progress = new Dictionary<string, bool>
                {
                    {"deviceProgression", true}
                };

                using (var vm = new GenericProgressViewModel(progress, "devices:repeaterStatusProgress", groupKey))
                {
                    async Task PingLinePoweredDevices(RedboxBleClient client)
                    {
                        vm.Start("deviceProgression");

                        Group group = Models.Groups.ById(groupKey);
                        // A channel of zero skips the switch. Switch failures are logged and
                        // tracked, but the pings still run afterwards.
                        if (group.RfChannel > 0)
                        {
                            // Inform the device to switch to the expected RF channel
                            try
                            {
                                await client.SetRfChannelAsync(DeviceId.RedboxConnectedId, (RfChannel)(byte)group.RfChannel).ConfigureAwait(false);
                            }
                            catch (NoPacketResponseReceivedException ex)
                            {
                                AppAnalytics.TrackException(ex, "Failed to change GM channel", new Dictionary<string, string>
                                {
                                    {"groupKey", groupKey}
                                });
                                Log.Error($"GM did not accept switching to channel {group.RfChannel}");
                            }
                            catch (Exception ex)
                            {
                                AppAnalytics.TrackException(ex, "Unknown error while changing GM channel", new Dictionary<string, string>
                                {
                                    {"groupKey", groupKey}
                                });
                                Log.Error($"Unknown exception while attempting to switch GM to channel {group.RfChannel}");
                            }
                        }

                        int devicesCompleted = 0;
                        Func<Device, Task> DevicePing = async deviceToPing =>
                        {
                            // The ping uses the model's RSSI threshold settings. An exception here
                            // propagates out, skipping Finish and the completion response, while
                            // the outer finally still clears the busy flag.
                            var response = await client.Ping(deviceToPing.NetworkAddress.ToDeviceId(),
                                Models.RssiThreshold.AllowedFailures,
                                Models.RssiThreshold.PingRequirements).ConfigureAwait(false);
                            // Results are keyed by device name, so two devices with the same name
                            // keep only the later response.
                            report[deviceToPing.Name] = response;
                            // Adds one because the caller increments the counter only after this
                            // returns. With 3 devices the sequential path reports 1, 2 and 3 of 3.
                            vm.SetProgress("deviceProgression", devicesCompleted + 1, linePoweredDevices.Count());
                        };

                        if (andSilentDiscovery)
                        {
                            var pendingPings = new List<Task>();
                            async Task PingDiscoveredDevice(Device discoveredDevice)
                            {
                                await DevicePing(discoveredDevice).ConfigureAwait(false);
                                // In this path several pings can be in flight at once, so more
                                // than one of them can read the same counter value and report the
                                // same progress.
                                ++devicesCompleted;
                            }
                            // Discovery calls this for each device. It starts the ping without
                            // awaiting it, so pings overlap with the rest of discovery, and the
                            // success flag is ignored.
                            Action<string, bool> useLegacy = (string deviceKey, bool success) =>
                            {
                                var device = Models.Devices.ById(deviceKey);
                                pendingPings.Add(PingDiscoveredDevice(device));
                            };
                            await DiscoverGroup(groupKey, true,
                                (fClient, fDevice, fDeviceId) => DiscoverGroupDeviceConfigurationAsync(fClient, fDevice, fDeviceId),
                                useLegacy, client: client).ConfigureAwait(false);
                            // Waits for every ping started by the discovery callbacks; a failed
                            // ping's exception surfaces here.
                            await Task.WhenAll(pendingPings).ConfigureAwait(false);
                        }
                        else
                        {
                            devicesCompleted = 0;

                            // devicesCompleted also serves as the index into the array, so each
                            // device is pinged once, in array order.
                            while (devicesCompleted < linePoweredDevices.Count())
                            {
                                Device deviceToPing = linePoweredDevices[devicesCompleted];
                                await DevicePing(deviceToPing).ConfigureAwait(false);
                                ++devicesCompleted;
                            }
                        }

                        // Reached only when every ping completed without throwing.
                        vm.Finish("deviceProgression", ProgressState.Succeeded);
                    }

                    await PingLinePoweredDevices(ActiveStateClient).ConfigureAwait(false);
                }

                // Sent only when pinging finished without an exception.
                Respond("devices:repeaterStatusComplete");
            }
            finally
            {
                IsActiveStateClientBusy = false;
            }
        }
    }
}
