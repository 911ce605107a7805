/*
 * Runs three group operations over a Bluetooth client: removing an uncommissioned device, making a
 * device a repeater, and choosing a new group monitor. Removal may first ask a networked group's
 * gateway to drop the device, then factory-resets the connected device. The repeater path sends
 * the command, pings to confirm, and reports whatever ping result it got. Choosing a monitor picks
 * an address (auto or user-given), tests a user choice with TestForGroupMonitor, then writes the
 * group table in configuration mode inside OnGroupMasterOf and updates the group's flags.
 */
using ZalviRen.nLight.Devices;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Utils.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class GroupsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<GroupsController>();

        /// <summary>
        /// First throws if no group has the device's GroupCloudId. Only a KeyNotFoundException
        /// inside the gateway block is logged and swallowed, so the factory restore still runs; any
        /// other exception there skips the restore.
        /// </summary>
        private async Task RemoveUncommissionedDevice(RedboxBleClient client, Device device)
        {
            var group = Models.Groups.First(g => g.CloudId == device.GroupCloudId);

            if (group.IsNetworked)
            {
                try
                {
                    var gateway = Models.EdgeDevices.ById(group.EdgeDeviceKey);
                    var gatewayAddress = gateway.NetworkAddress.ToDeviceId();
                    // True only when the gateway supports the nLa repeater and the device does
                    // not; if both support it, the value is false.
                    var gatewaySupportsNLaRepeater = gateway.SupportsNLaRepeater && !device.SupportsNLaRepeater;

                    await TryToDropDeviceFromNetwork(client, gatewayAddress, device, group, gatewaySupportsNLaRepeater).ConfigureAwait(false);
                }
                catch (KeyNotFoundException ex)
                {
                    AppAnalytics.TrackException(ex, "Unknown device", new Dictionary<string, string>
                    {
                        ["edgeDeviceId"] = group.EdgeDeviceKey
                    });
                    // ignore and continue assuming that unknown device means uncommissioned device
                    Log.Error($"Could not get edge device: {ex}");
                }
            }

            // Runs for networked and non-networked groups alike, after any drop attempt, and
            // targets the connected device through RedboxConnectedId.
            await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId, exceptLocalSensors: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing unless the client is in the active state. Every exception from the set or
        /// ping call is swallowed, and the finally block still reports status; pingPayload stays
        /// null if either call threw.
        /// </summary>
        public async Task SetRepeater(string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["deviceKey"] = deviceKey
            });

            if (IsClientInActiveState)
            {
                var device = Models.Devices.ById(deviceKey);
                var deviceId = device.NetworkAddress.ToDeviceId();
                NetworkPingPayload pingPayload = null;

                try
                {
                    await ActiveStateClient.ClairitySetRepeater(deviceId).ConfigureAwait(false);
                    pingPayload = await ActiveStateClient.NetworkPing(deviceId).ConfigureAwait(false);

                    // A null payload and a payload with IsRepeater false are both logged as
                    // failures, and the status is sent either way.
                    if (pingPayload == null || !pingPayload.IsRepeater)
                    {
                        Log.Error($"Failed to set {device.NetworkAddress} as a repeater");
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    RespondWithDeviceRepeaterStatus(device.CloudId, pingPayload);
                }
            }
        }

        /// <summary>
        /// Returns true only if the candidate is line powered, no device has nLaApiVersion below 4,
        /// and either it is already the group's coordinator or its ping passes with the
        /// RssiThreshold settings. If Ping throws, Finish is not reached.
        /// </summary>
        private async Task<bool> TestForGroupMonitor(RedboxBleClient client, string groupKey, string deviceKey, GenericProgressViewModel vm)
        {
            var group = Models.Groups.ById(groupKey);
            var newGroupMonitor = Models.Devices.ById(deviceKey);
            var newGroupMonitorAddress = newGroupMonitor.NetworkAddress.ToDeviceId();

            // Checks every device in Models.Devices; one device below version 4 fails the test.
            var anyOlderGateways = Models.Devices.Any(d => (int)d.nLaApiVersion < 4);
            var testResult = ProgressState.Failed;

            // Verify the device is line powered
            if (newGroupMonitor.IsLinePowered && anyOlderGateways == false)
            {
                // Verify the line-power devices can handle the additional traffic
                var allOtherDevices = Models.Devices.Where(d => d.IsLinePowered && d.CloudId != newGroupMonitor.CloudId).ToArray();

                // The total is the number of other line-powered devices; with five line-powered
                // devices including the candidate, progress starts at 0 of 4.
                vm.SetProgress("deviceProgression", 0, allOtherDevices.Count());

                // If the group monitor didn't change, consider it auto-valid
                if (group.CoordinatorId != newGroupMonitor.CloudId)
                {
                    // Verify the device can reach the group
                    if ((await client.Ping(newGroupMonitorAddress, Models.RssiThreshold.AllowedFailures, Models.RssiThreshold.PingRequirements).ConfigureAwait(false)).PingTestPassed)
                    {
                        testResult = ProgressState.Succeeded;
                    }
                }
                else
                {
                    testResult = ProgressState.Succeeded;
                }
            }

            vm.Finish("deviceProgression", testResult);

            return testResult == ProgressState.Succeeded;
        }

        public async Task SetNewGroupMonitor(string groupKey, string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                ["groupKey"] = groupKey,
            });

            // A null deviceKey means auto-select: the tracker then holds only groupProgression, so
            // the device test is skipped and the group step starts first.
            var autoSelect = deviceKey == null;
            NetworkAddress newGroupMonitorAddress = null;

            var progressTracker = new Dictionary<string, bool>();

            // auto-assigned group table
            if (deviceKey == null)
            {
                progressTracker["groupProgression"] = false;
                newGroupMonitorAddress = GetGroupMonitorAddress(groupKey, true);
                Log.Info($"Device key is null, auto-select the group monitor {newGroupMonitorAddress}");
            }

            // user-defined group table
            else
            {
                progressTracker["deviceProgression"] = true;
                progressTracker["groupProgression"] = false;
                newGroupMonitorAddress = Models.Devices.ById(deviceKey).NetworkAddress;
            }

            // ToDictionary throws if two devices share a CloudId. This snapshot is taken before
            // the callback and is passed to the table builder.
            var groupDevices = Models.Devices.ToDictionary(d => d.CloudId);
            var group = Models.Groups.ById(groupKey);
            var groupId = group.GroupId;

            using (var viewModel = new GenericProgressViewModel(progressTracker,
                                                                "groups:groupMonitorProgress",
                                                                groupKey))
            {
                if (progressTracker.ContainsKey("deviceProgression"))
                {
                    viewModel.Start("deviceProgression");
                }
                else
                {
                    viewModel.Start("groupProgression");
                }

                    // If the device test fails, the callback returns before configuration mode is
                    // set, leaving the group unchanged and groupProgression not started. The third
                    // argument does nothing.
                    await OnGroupMasterOf(groupKey,
                    async client =>
                    {
                        if (deviceKey != null)
                        {
                            if (await TestForGroupMonitor(client, groupKey, deviceKey, viewModel).ConfigureAwait(false) == false)
                            {
                                return;
                            }
                        }

                        viewModel.Start("groupProgression");

                        // The table is written only while in configuration mode; the switch back
                        // to operational mode is reached only if nothing throws first.
                        await client.SetNetworkMode(RedboxNetworkMode.Configuration).ConfigureAwait(false);

                        var result = await BuildAndWriteGroupTable(client, newGroupMonitorAddress, groupId, groupDevices).ConfigureAwait(false);
                        // Re-read after the write, so the flag and stability changes below apply
                        // to the current model entry and not to the one fetched before the
                        // callback.
                        group = Models.Groups.ById(groupKey);

                        if (result == true)
                        {
                            viewModel.Finish("groupProgression", ProgressState.Succeeded);

                            if (autoSelect)
                            {
                                group.UnsetFlag(GroupFlags.HasUserDefinedGroupMonitor);
                            }
                            else
                            {
                                group.SetUserDefinedGroupMonitorFlag();
                            }
                        }
                        else
                        {
                            // On failure the group is only marked unstable: its monitor flags stay
                            // as they were and groupProgression is not finished.
                            group.IsStable = false;
                        }

                        // Runs on both outcomes, with save set to false.
                        await Models.Groups.UpdateAsync(group, save: false).ConfigureAwait(false);
                        await client.SetNetworkMode(RedboxNetworkMode.Operational).ConfigureAwait(false);
                    }, groupTableVerificationNeeded => TaskTools.NoOp()).ConfigureAwait(false);
            }
        }
    }
}
