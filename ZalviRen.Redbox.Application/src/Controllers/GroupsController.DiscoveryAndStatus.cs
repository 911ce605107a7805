/*
 * Handles group and device work that goes over Bluetooth LE: decommissioning a group or a single
 * access point, deleting a group, entering and leaving active state, polling live input state,
 * ping and health sweeps of line-powered devices, and repeater status checks. Most public methods
 * first record an analytics event. They then run their radio work inside a connection helper that
 * takes a success callback and a failure callback, and report back to the UI through Respond
 * calls. Device and group data come from Models.Devices and Models.Groups. Active-state work goes
 * through the static BaseController.ActiveStateClient, and only while IsClientInActiveState holds.
 * Many paths end with RespondAccessPointsFree, so the UI stops waiting on both success and
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application.Controllers
{
    public partial class GroupsController : BaseController
    {
        /// <summary>
        /// Sends a factory-settings restore to one access point. The first lambda runs with a
        /// connected client. The second runs when the connection cannot be made; it ignores its
        /// flag and reports a connection error.
        /// </summary>
        public async Task DecommissionDevice(Guid accessPointId)
        {
            AppAnalytics.TrackEvent();

            await this.Ble.WithConnectionTo(accessPointId, async (RedboxBleClient client) =>
            {
                try
                {
                    // Only a missing packet response is caught here. Any other exception type
                    // thrown by the restore is left to WithConnectionTo.
                    await client.RestoreFactorySettingsAsync().ConfigureAwait(false);
                }
                catch (NoPacketResponseReceivedException e)
                {
                    AppAnalytics.TrackException(e, "Failed to decommission device");
                    Log.Error($"Couldn't decommission the device: {e}");
                    RespondWithError(Resources.AppResources.CouldNotDecommissionDevice);
                    RespondAccessPointsFree();
                }
            },
            (bool taskCancelled) =>
            {
                RespondWithError(Resources.AppResources.CouldNotConnectToDevice);
                RespondAccessPointsFree();
                return TaskTools.NoOp();
            }).ConfigureAwait(false);

            // Safety measure to ensure the UI isn't left waiting
            RespondAccessPointsFree();
        }

        /// <summary>
        /// Removes a whole group. Battery devices and line-powered fixtures are decommissioned from
        /// a success table built from the group table. The database is then cleaned up to match
        /// what actually succeeded. Each early exit frees the access points, and once the work
        /// starts the finally block does so as well.
        /// </summary>
        public async Task Decommission(string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { nameof(groupKey), groupKey }
            });

            // If there are no devices in the group, delete the group and get out
            if (Models.Devices.Count() == 0)
            {
                // Delete removes the group record and frees the access points itself, so nothing
                // more is sent here.
                await this.Delete(groupKey).ConfigureAwait(false);
                return;
            }

            // First throws if no group has this CloudId. That happens before any error or free
            // response is sent.
            Group group = Models.Groups.First(g => g.CloudId == groupKey);

            // A group flagged with a radio mismatch is refused outright. Like the other early
            // exits, this one frees the access points.
            if (group.Flags.HasFlag(GroupFlags.HasRadioMismatch))
            {
                RespondWithError(Resources.AppResources.GroupNetworkChannelMigrationIncomplete);
                RespondAccessPointsFree();
                return;
            }

            // A single device that is not yet commissioned blocks the whole decommission, because
            // the group table would not cover it.
            bool hasUncommissioned = this.Models.Devices.Any(d => !d.IsCommissioned);

            if (hasUncommissioned)
            {
                RespondWithError(Resources.AppResources.GroupHasntBeenCommissioned);
                RespondAccessPointsFree();
                return;
            }

            // Need to go read the group table to get all the networkAddresses and port ids that we need
            // to decommission correctly
            DecommissioningSuccessTable successTable = null;
            try
            {
                // kind of a hack, but we don't have the possibility of legacy network, stable, and battery devices all in the same group
                DevicesTable deviceTable = Models.Devices;

                // The count check above guarantees at least one device, so FirstOrDefault returns
                // the first device. Its API version, cast to int, picks the table format for the
                // whole group. For example, version 1 reads the legacy table, while version 2
                // reads the current one.
                if ((int)deviceTable.FirstOrDefault().nLaApiVersion <= 1)
                {
                    // Each branch reads its table first and then builds the success table from it.
                    // Both steps are awaited inside this try, so failures in either step land in
                    // the catches below.
                    var legacyGroupTable = await this.ReadLegacyGroupTable(groupKey).ConfigureAwait(false);
                    successTable = await this.BuildDecommissioningLegacyTable(groupKey, legacyGroupTable).ConfigureAwait(false);
                }
                else
                {
                    var groupTable = await this.ReadGroupTable(groupKey).ConfigureAwait(false);
                    successTable = await this.BuildDecommissioningTable(groupKey, groupTable).ConfigureAwait(false);
                }
            }
            catch (GroupTable.InvalidGroupTableException ex)
            {
                AppAnalytics.TrackException(ex, "Invalid group table", new Dictionary<string, string>
                {
                    { "groupKey", group.CloudId }
                });

                Log.Error("Invalid group table: " + ex);
                RespondAccessPointsFree();
                RespondWithError(Resources.AppResources.CouldNotReadGroupTable);
                return;
            }
            catch (BleCommunicationsException)
            {
                // A BLE communications failure frees the access points without an error message or
                // analytics entry, unlike the other two catches.
                RespondAccessPointsFree();
                return;
            }
            catch (Exception ex)
            {
                // Catches any other failure while reading or building the table. It is tracked
                // under the same group key and shown as a table-read error.
                AppAnalytics.TrackException(ex, "Failed to read group table", new Dictionary<string, string>
                {
                    { "groupKey", group.CloudId }
                });

                RespondAccessPointsFree();
                RespondWithError(Resources.AppResources.CouldNotReadGroupTable);
                return;
            }

            // Battery devices go first and fixtures second. Both calls record their outcomes into
            // successTable, which the branch below reads.
            try
            {
                // regardless of line powered devices decommissioning, decommission the battery devices because their
                // behavior doesn't change when reconnected
                await this.DecommissionBatteryDevices(successTable).ConfigureAwait(false);

                // if there are line-powered devices, decommission those
                await this.DecommissionFixtures(groupKey, successTable).ConfigureAwait(false);

                // if all of the fixtures were successful, delete the group and devices from the database
                if (successTable.CompletedAll)
                {
                    // The same successful line-powered IDs are deleted on both branches. Only a
                    // complete run also deletes the group record and removes the group's firmware
                    // status watchdog.
                    await this.Models.Devices.DeleteAsync(
                        successTable.SuccessfulLinePoweredDevices.Select(d => d.CloudId), false).ConfigureAwait(false);

                    await this.Models.Groups.DeleteAsync(groupKey, false).ConfigureAwait(false);
                    Ble.FwStatusWatchdogRemove(groupKey);
                }
                else
                {
                    // one or fixtures were not decommissioned - remove fixtures that succeeded
                    // since they were decommissioned already
                    await this.Models.Devices
                        .DeleteAsync(successTable.SuccessfulLinePoweredDevices.Select(d => d.CloudId), false)
                        .ConfigureAwait(false);

                    // Re-sends the group's behaviors (the second argument is true) before the
                    // error. The early return still runs the finally block, so the access points
                    // are freed.
                    RespondWithBehaviors(groupKey, true);
                    RespondWithError(Resources.AppResources.CouldNotDecommissionDevices);
                    return; // don't do anything if it's incomplete, and just leave the user with the "retry" button
                }
            }
            catch (NoPacketResponseReceivedException ex)
            {
                AppAnalytics.TrackException(ex, "Decommission timed out", new Dictionary<string, string>
                {
                    { "groupKey", group.CloudId }
                });

                // Only timeouts and connection failures get a specific message. Other exception
                // types leave the method after the finally block has freed the access points.
                RespondWithError(Resources.AppResources.RequestTimedOut);
            }
            catch (ConnectionFailureException ex)
            {
                AppAnalytics.TrackException(ex, "Failed to connect", new Dictionary<string, string>
                {
                    { "groupKey", group.CloudId }
                });

                RespondWithError(Resources.AppResources.CouldNotConnectToDevice);
            }
            finally
            {
                RespondAccessPointsFree();
            }
        }

        /// <summary>
        /// Deletes the group record without touching any device. The access points are freed
        /// afterwards.
        /// </summary>
        public async Task Delete(string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { nameof(groupKey), groupKey }
            });

            await this.Models.Groups.DeleteAsync(groupKey, false).ConfigureAwait(false);
            RespondAccessPointsFree();
        }

        public async Task ConnectToActiveState(string groupKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { nameof(groupKey), groupKey }
            });

            // Enters active state with no connect actions. ActiveStateDeviceStatusKeepAlive runs
            // as the keep-alive loop, and the connection helper supplies its cancellation token.
            await this.ConnectToActiveState(groupKey, null, null, ActiveStateDeviceStatusKeepAlive).ConfigureAwait(false);
        }

        public async Task DisconnectFromActiveState()
        {
            AppAnalytics.TrackEvent();

            // Adds analytics tracking around the base disconnect. The calls in this class that use
            // DisconnectFromActiveState() (keep-alive, stop repeater check) go through this
            // method, so they are tracked too.
            await base.DisconnectFromActiveState().ConfigureAwait(false);
        }

        /// <summary>
        /// Asks one device to curtsy, but only while in active state. Otherwise the call does
        /// nothing.
        /// </summary>
        public async Task SingleCurtsy(string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { "deviceKey", deviceKey }
            });

            if (this.IsClientInActiveState)
            {
                try
                {
                    // ById is followed by NetworkAddress with no null check. Only a missing packet
                    // response is swallowed, and other exceptions reach the caller.
                    Device device = this.Models.Devices.ById(deviceKey);
                    DeviceId fixture = device.NetworkAddress.ToDeviceId();
                    await BaseController.ActiveStateClient.DeviceCurtsyAsync(fixture).ConfigureAwait(false);
                }
                catch (NoPacketResponseReceivedException)
                {
                }
            }
        }

        /// <summary>
        /// Keep-alive loop function for "Active State".  Periodically pings group members to make sure they are
        /// still available and in "Active" state
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task ActiveStateDeviceStatusKeepAlive(System.Threading.CancellationToken cancellationToken)
        {
            // The line-powered device list is taken once. Devices added to the model later are not
            // polled until active state is entered again.
            List<Device> devices = this.Models.Devices.Where(d => d.IsLinePowered).ToList();
            await this.PreloadDeviceInfo(devices, cancellationToken).ConfigureAwait(false);
            int currentIndex = 0;
            int totalDevices = devices.Count;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // slow it down, to prevent asking for so many devices to check in at the same time
                    bool didAnyPolling = false;
                    // Polls at most five devices per pass, with a 2000 ms pause between passes.
                    // With 12 devices the passes cover indices 0–4, then 5–9, then 10–11 (maxIndex
                    // = Min(15, 12) = 12). currentIndex then reaches 15, which is at least 12, so
                    // it wraps to 0.
                    int maxIndex = Math.Min(currentIndex + 5, totalDevices);

                    for (int i = currentIndex; i < maxIndex; ++i)
                    {
                        // PollDevice returns true for every system-input device, even when its
                        // read failed. So didAnyPolling is false only when the batch has no system
                        // inputs, and it is always false when the list is empty.
                        didAnyPolling |= (await this.PollDevice(devices[i]).ConfigureAwait(false));
                    }

                    // When nothing was polled, the loop still checks the link. A dropped BLE link
                    // ends active state. Otherwise a ping to the connected Redbox id keeps the
                    // session busy.
                    if (!didAnyPolling)
                    {
                        if (Ble.IsDisconnected)
                        {
                            Log.Error("Ble disconnected, cancel active mode");
                            await DisconnectFromActiveState().ConfigureAwait(false);
                            return;
                        }
                        else
                        {
                            await BaseController.ActiveStateClient.Ping(DeviceId.RedboxConnectedId).ConfigureAwait(false);
                        }
                    }
                    // Cancellation makes this delay throw TaskCanceledException. The catch below
                    // swallows it, and the while condition then sees the cancelled token and ends
                    // the loop.
                    await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                    currentIndex += 5;

                    if (currentIndex >= totalDevices)
                    {
                        currentIndex = 0;
                    }
                }
                catch (TaskCanceledException)
                {
                    // we've been cancelled, we can exit cleanly
                }
                catch (Exception ex)
                {
                    // Any other failure, including a failed Ping, leaves active state instead of
                    // retrying. Poll failures never get here, because PollDevice catches its own
                    // exceptions.
                    Log.Error($"ActiveStateKeepAlive exception: {ex}");
                    await this.DisconnectFromActiveState().ConfigureAwait(false);
                    return;
                }
            }
        }

        /// <summary>
        /// Polls every device once, in order, before the batched loop starts, so the UI gets live
        /// states right away. Cancellation stops it between devices. An exception ends the rest of
        /// the preload and is only logged at debug level.
        /// </summary>
        private async Task PreloadDeviceInfo(List<Device> devices, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                foreach (Device device in devices)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    await this.PollDevice(device).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"ActiveStateKeepAlive preload exception: {ex}");
            }
        }

        /// <summary>
        /// Only system-input devices are read. Their status is turned into a per-pole contact list
        /// and pushed to the UI as live state. Other devices are skipped and return false, which
        /// tells the keep-alive loop that no traffic was sent for them.
        /// </summary>
        private async Task<bool> PollDevice(Device device)
        {
            bool didCommunicate = true;
            DeviceId fixture = device.NetworkAddress.ToDeviceId();
            string deviceCloudId = device.CloudId;

            try
            {
                if (device.IsSystemInput)
                {
                    // GetInputStateByPole maps pole number to a closed/open flag. The read is
                    // awaited inline, so a timeout falls straight into the catch below.
                    var states = StatusValueHelper.GetInputStateByPole(
                        await ActiveStateClient.ReadDeviceStatusAsync(fixture).ConfigureAwait(false));

                    List<int> orderedStates = new List<int>();
                    // Sorting by pole fixes the list order regardless of dictionary order. For
                    // example, {2: true, 1: false} becomes [0, 1].
                    foreach (KeyValuePair<int, bool> state in states.OrderBy(kvp => kvp.Key))
                    {
                        orderedStates.Add(state.Value ? 1 : 0);
                    }

                    this.RespondWithDeviceLiveState(deviceCloudId, new Dictionary<string, object>
                    {
                        { "contactStates", orderedStates }
                    });
                }
                else // no polling to be done on stable fixtures
                {
                    didCommunicate = false;
                }
            }
            catch(Exception ex)
            {
                // Errors are logged at debug level only, and didCommunicate stays true. A failing
                // input device therefore still counts as polled.
                Log.Debug($"ActiveStateKeepAlive device {device.NetworkAddress} poll exception: {ex}");
            }

            return didCommunicate;
        }

        /// <summary>
        /// Builds the payload as an ExpandoObject seen through its dictionary interface, so each
        /// key becomes a property of the sent object.
        /// </summary>
        private void RespondWithDeviceLiveState(string deviceKey, Dictionary<string, object> data)
        {
            long timestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            IDictionary<string, object> payloadData = new System.Dynamic.ExpandoObject() as IDictionary<string, object>;
            payloadData["deviceId"] = deviceKey;
            payloadData["timestamp"] = timestamp;

            // The data entries are copied after deviceId and timestamp, so a data key with either
            // name replaces the generated value.
            foreach (KeyValuePair<string, object> kv in data)
            {
                payloadData[kv.Key] = kv.Value;
            }

            this.Respond("device:liveInfo", payloadData);
        }

        /// <summary>
        /// Runs a diagnostic discovery of the group with tryDone set to true, and passes the intent
        /// text through. The finally block frees the access points even if discovery throws.
        /// </summary>
        public async Task Discover(string groupKey, bool connectToGroupMonitor, string intentForTryAnyDevice)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { nameof(groupKey), groupKey },
                { nameof(connectToGroupMonitor), connectToGroupMonitor.ToString() },
                { "intent", intentForTryAnyDevice }
            });

            try
            {
                this.DebugPrintDeviceList();
                await this.DiscoverGroup(groupKey, connectToGroupMonitor, tryDone: true, isDiagnosticRun: true, intentForTryAnyDevice).ConfigureAwait(false);
            }
            finally
            {
                this.RespondAccessPointsFree();
            }
        }

        public async Task PingLinePoweredDevicesAndOptionalDiscover(string groupKey)
        {
            // First throws if the key matches no group. Silent discovery is requested only for
            // groups that are not stable.
            Group group = this.Models.Groups.First(g => g.CloudId == groupKey);
            await this.PingLinePoweredDevices(groupKey, !group.IsStable).ConfigureAwait(false);
        }

        public async Task PingLinePoweredDevicesOnly(string groupKey)
        {
            await this.PingLinePoweredDevices(groupKey, andSilentDiscovery: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Determines when all line-powered devices are reachable via the compound ping function or not.
        /// If the group is a nLight-AIR V1 group, performs a silent discover
        /// </summary>
        /// <param name="groupKey">Device to search</param>
        /// <param name="andSilentDiscovery"> whether a autodiscovery should be performed</param>
        /// <returns></returns>
        private async Task PingLinePoweredDevices(string groupKey, bool andSilentDiscovery)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { nameof(groupKey), groupKey }
            });

            var report = new Dictionary<string, PingResults>();

            Dictionary<string, bool> keys = new Dictionary<string, bool> { { "deviceProgression", true } };
            using (var vm = new GenericProgressViewModel(keys, "groupDevices:pingProgress", groupKey))
            {
                // The group master is left out because it is the device the connection goes
                // through.
                Device[] linePoweredDevices = this.Models.Devices.Where(d => d.IsLinePowered && !d.IsGroupMaster).ToArray();

                await OnGroupMasterOf(groupKey, async (RedboxBleClient client) =>
                {
                    vm.Start("deviceProgression");
                    int devicesCompleted = 0;
                    while (devicesCompleted < linePoweredDevices.Count())
                    {
                        Device currentDevice = linePoweredDevices[devicesCompleted];
                        // The report is keyed by the device id string. Dictionary.Add throws if
                        // two devices yield the same string.
                        report.Add(currentDevice.NetworkAddress.ToDeviceId().ToString(),
                            await client.GetPingResults(currentDevice.NetworkAddress.ToDeviceId()));

                        // Progress counts from one. With 3 devices the UI sees 1/3, 2/3 and 3/3.
                        vm.SetProgress("deviceProgression",
                            devicesCompleted + 1, linePoweredDevices.Count());

                        devicesCompleted++;
                    }
                    vm.Finish("deviceProgression", ProgressState.Succeeded);

                    if (andSilentDiscovery)
                    {
                        // The discovery runs only after all pings are done, and it stays inside
                        // the same group-master session.
                        await this.DiscoverGroup(groupKey, connectToGroupMonitor: true, tryDone: false, isDiagnosticRun: true, Resources.AppResources.DiscoverIntentGroupsUpgradePrevNlaGroup).ConfigureAwait(false);
                    }
                },
                (bool taskCancelled) =>
                {
                    vm.Finish("deviceProgression", ProgressState.Failed);
                    //finish in progress state
                    RespondAccessPointsFree();
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }
            // This runs after the view model is disposed and on both callback paths. The report
            // holds whatever entries were added before the work stopped.
            RespondAccessPointsFree();

            this.Respond("groupDevices:pingResults", report);
        }

        /// <summary>
        /// Performs a sensornet level health check on the line-powered devices associated with a group
        /// </summary>
        /// <param name="groupKey">Group to look up devices by</param>
        public async Task HealthCheckDevices(string groupKey)
        {
            // Any line-powered device, including the group master, can serve as the connection.
            // Every line-powered device is then queried for health data.
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { nameof(groupKey), groupKey }
            });

            Dictionary<DeviceId, KeyValueHealthPayload> results = new Dictionary<DeviceId, KeyValueHealthPayload>();

            Dictionary<string, bool> keys = new Dictionary<string, bool> { { "deviceProgression", true } };
            using (var vm = new GenericProgressViewModel(keys, "groupDevices:healthProgress", groupKey))
            {
                Device[] devicesList = this.Models.Devices.Where(d => d.IsLinePowered).ToArray();
                await this.OnAnyLinePoweredDeviceOf(groupKey, async (RedboxBleClient client) =>
                {
                    vm.Start("deviceProgression");
                    int devicesCompleted = 0;
                    
                    while (devicesCompleted < devicesList.Count())
                    {
                        Device currentDevice = devicesList[devicesCompleted];
                        KeyValueHealthPayload healthResults = null;
                        try
                        {
                            // A timeout leaves healthResults null. The device is still recorded
                            // and counted in progress, so one silent device does not stop the
                            // sweep.
                            healthResults = await client.GetHealthData(currentDevice.NetworkAddress.ToDeviceId())
                                .ConfigureAwait(false);
                        }
                        catch (NoPacketResponseReceivedException)
                        {
                            // don't take any real actions, but the buck stops here so don't rethrow either
                        }
                        // Results are keyed by DeviceId, and Add throws on a duplicate id. The
                        // results are only logged below and never sent to the UI.
                        results.Add(currentDevice.NetworkAddress.ToDeviceId(), healthResults);

                        vm.SetProgress("deviceProgression", devicesCompleted + 1, devicesList.Count());

                        healthResults = null;
                        devicesCompleted++;
                    }

                    vm.Finish("deviceProgression", ProgressState.Succeeded);
                },
                (bool taskCanceled) =>
                {
                    // The failure path sends the same free and completion responses that follow
                    // the using block.
                    vm.Finish("deviceProgression", ProgressState.Failed);
                    //finish in progress state
                    RespondAccessPointsFree();
                    this.Respond("groupDevices:healthCheckCompleted");
                    return TaskTools.NoOp();
                }).ConfigureAwait(false);
            }

            foreach (var item in results)
            {
                // A device that timed out logs an empty payload string instead of health values.
                Log.Info($"DeviceId: {item.Key}, HealthPayload: {(item.Value != null ? string.Join(" ", item.Value.GetValues()) : "")}");
            }

            RespondAccessPointsFree();
            this.Respond("groupDevices:healthCheckCompleted");
        }

        private void RespondWithDeviceRepeaterStatus(string deviceId, NetworkPingPayload pingPayload)
        {
            // A null payload (the device did not answer) is sent as 0 hops, 0 daughters and not a
            // repeater. The UI therefore still gets an entry with the current Unix-seconds
            // timestamp.
            long timestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            int hopsToGateway = 0;
            int daughterCount = 0;
            bool isRepeater = false;

            if (pingPayload != null)
            {
                hopsToGateway = pingPayload.HopLayer;
                daughterCount = pingPayload.DaughterCount;
                isRepeater = pingPayload.IsRepeater;
            }

            var payload = new
            {
                deviceId = deviceId,
                timestamp = timestamp,
                hopsToGateway = hopsToGateway,
                daughterCount = daughterCount,
                isRepeater = isRepeater
            };

            this.Respond("device:repeaterInfo", payload);
        }

        /// <summary>
        /// Begin the reading of device statuses to retrieve upstream and downstream device counts for each
        /// </summary>
        /// <param name="groupKey"></param>
        public async Task StartRepeaterStatusCheck(string groupKey)
        {
            List<Device> devices = this.Models.Devices.Where(d => d.IsLinePowered).ToList();
            Group group = this.Models.Groups.ById(groupKey);
            // All returns true for an empty list, so a group with no line-powered devices counts
            // as supporting repeaters.
            bool supportsRepeater = devices.All(d => d.SupportsNLaRepeater);

            // The check is refused only when some device lacks repeater support and the group is
            // stable. Groups that are not stable go on even with unsupported devices.
            if(!supportsRepeater && group.IsStable)
            {
                RespondWithError(Resources.AppResources.CannotCheckRepeaterStatus);
                return;
            }

            // Every exception is swallowed, so one offline device does not stop the sweep. Unlike
            // CheckDeviceRepeaterStatus, a failed device sends no repeater response at all.
            Func<Device, Task> pingDevice = async (Device device) =>
            {
                try
                {
                    DeviceId fixture = device.NetworkAddress.ToDeviceId();
                    await BaseController.ActiveStateClient.DeviceCurtsyAsync(fixture).ConfigureAwait(false);
                    var networkStatusData = await BaseController.ActiveStateClient.NetworkPing(fixture).ConfigureAwait(false);

                    this.RespondWithDeviceRepeaterStatus(device.CloudId, networkStatusData);
                }
                catch
                {
                    // if we get here, fixture offline, do nothing, leave it be
                }
            };

            Func<Task> pingDevices = async () =>
            {
                foreach (Device device in devices)
                {
                    // Active state is checked before each device, so the sweep stops once
                    // StopRepeaterStatusCheck or the keep-alive loop has disconnected.
                    if (!this.IsClientInActiveState)
                    {
                        break; // abort
                    }

                    await pingDevice(device).ConfigureAwait(false);
                }
            };

            if (!this.IsClientInActiveState)
            {
                // we don't need to set an action here without a keep alive, a set of pings take
                // plenty of time to establish status
                await this.ConnectToActiveState(groupKey, onConnectAction: () => { }, 
                    onAfterConnectAction: async () =>
                    {

                        await pingDevices().ConfigureAwait(false);

                        // The keep-alive loop given below only waits 2000 ms (the wait is
                        // cancellable) and sends nothing.
                        return false;
                    },
                    keepAliveLoop: async (System.Threading.CancellationToken cancellationTokenSource) =>
                    {
                        await TaskTools.DelayCancellable(2000, cancellationTokenSource)
                        .ConfigureAwait(false);
                    }).ConfigureAwait(false);
            }
            else
            {
                // if we're already in active state, just go ahead and ping again
                if (supportsRepeater)
                {
                    // When already in active state, pings are sent only if every device supports
                    // repeaters. A group that is not stable and has unsupported devices is pinged
                    // only when a new connection is made.
                    await pingDevices().ConfigureAwait(false);
                }
            }
        }

        public async Task StopRepeaterStatusCheck()
        {
            AppAnalytics.TrackEvent();
            // Leaves active state through this class's tracked disconnect, which also ends any
            // repeater sweep at its next device.
            await DisconnectFromActiveState().ConfigureAwait(false);
        }

        /// <summary>
        /// Check the status of an individual device's repeater status
        /// </summary>
        /// <param name="deviceKey"></param>
        public async Task CheckDeviceRepeaterStatus(string deviceKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
            {
                { "deviceKey", deviceKey }
            });

            if (this.IsClientInActiveState)
            {
                // Device returned in this query will not exist if onboarded as a Pre-nLA fixture
                Device device = this.Models.Devices.ById(deviceKey);
                // ById's result is used without a null check. A null device throws here, before
                // the try, so no response is sent.
                DeviceId deviceId = device.NetworkAddress.ToDeviceId();
                NetworkPingPayload pingPayload = null;

                try
                {
                    await BaseController.ActiveStateClient.DeviceCurtsyAsync(deviceId).ConfigureAwait(false);
                    pingPayload = await BaseController.ActiveStateClient.NetworkPing(deviceId).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Nothing was found - leave it alone and let the reporting go about not showing anything
                }
                finally
                {
                    this.RespondWithDeviceRepeaterStatus(device.CloudId, pingPayload);
                }
            }
        }
    }
}
