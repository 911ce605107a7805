using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    public abstract partial class BaseController : CommonBaseController
    {
        protected const int DelayPerRepeater = 2;

        /// <summary>
        /// Seconds a Bluetooth command sequence run by RespondToPendingBluetoothCommands gets to
        /// finish before it counts as failed.
        /// </summary>
        protected const int RESPONSE_TIMEOUT_SECONDS = 60;

        /// <summary>
        /// Milliseconds a quick discovery searches, silently, for a device of the group before it
        /// gives up; the same limit the active-state connection uses.
        /// </summary>
        private const int QuickDiscoverScanTimeout = 20000;

        /// <summary>
        /// Seconds WaitForGroupMaster waits before its first search when asked to, so a device that
        /// has just restarted is not matched by its advertisement from before the restart.
        /// </summary>
        private const int FirstSearchDelaySeconds = 5;

        #region Threads
        private Task _activeModeKeepAliveTask;
        #endregion

        #region Events

        /// <summary>
        /// Event to notify view to reload a device grade, sensitivity, or timeout setting.
        /// Used when these settings are altered outside of the device settings dialog.
        /// </summary>
        public event SettingsUpdatedProgress SettingsUpdated;
        /// <summary>
        /// Event to notify view that device(s) settings have changed
        /// </summary>
        public event SettingsChangedProgress SettingsChanged;
        #endregion

        #region Properties

        protected static RedboxBleClient ActiveStateClient
        {
            get;
            set;
        }

        /// <summary>
        /// This is false when there is no active client, when the client is not an
        /// NlightBleClient over a RedboxDeviceLink, or when it has no link.
        /// </summary>
        protected bool IsClientInActiveState
        {
            get
            {
                var btLink = (ActiveStateClient as NlightBleClient<RedboxDeviceLink>)?.BtLink;
                return btLink != null ? btLink.IsCommunicating : false;
            }
        }
        #endregion

        #region ctor

        public BaseController(App app) : base(app)
        {
        }

        #endregion

        public void Respond(string responseRoute)
        {
            Respond(responseRoute, null);
        }

        protected void Respond(string responseRoute, object value)
        {
            App.Respond(responseRoute, value);
        }

        protected void RespondAccessPointsFree()
        {
            Respond("accessPoints:free");
        }

        /// <summary>
        /// Notifies the user of a malfunction that has occurred with the app and device.
        /// </summary>
        protected void RespondWithError(string errorMessage)
        {
            var errorResponse = new
            {
                type = "error",
                message = errorMessage
            };
            // The view reads the type field to show this as an error alert. This overload sends no
            // title.
            Respond("alert", errorResponse);
        }

        protected void RespondWithError(string errorTitle, string errorMessage)
        {
            var errorResponse = new
            {
                type = "error",
                title = errorTitle,
                message = errorMessage
            };
            Respond("alert", errorResponse);
        }

        protected async Task<bool> BuildAndWriteGroupTable(RedboxBleClient client, NetworkAddress coordinatorAddress, GroupId groupId, Dictionary<string, Device> groupDevices)
        {
            // Transmitter windows are requested only when the table holds more than one device; a
            // single-device group writes without them.
            var includeTransmitterWindows = groupDevices.Count() > 1;
            var orderedListOfDevices = DevicesSortedByDistance(groupDevices);
            var deviceRows = new List<GroupTableDeviceRow>();

            foreach (var device in orderedListOfDevices)
            {
                // Row order follows the sort: line powered devices first, then battery devices.
                // The second argument marks every device that is not line powered.
                deviceRows.Add(GroupTableDeviceRow.FromValues(device.NetworkAddress, !device.IsLinePowered));
            }

            var groupTableOfOrderedDevices = new GroupTable(deviceRows);
            // failure to set this results in CommandRejectedException{ResultCode = 6} when sending the table down
            groupTableOfOrderedDevices.SetGroupCoordinator(coordinatorAddress);
            // this is the common function across all the devices
            var success = await WriteGroupTable(client, groupTableOfOrderedDevices, includeTransmitterWindows).ConfigureAwait(false);

            // if it succeeds - mark the devices as belonging to the group and update the crc and coordinator - 
            if (success)
            {
                // This reloads every device in the model, not only the ones passed in, so
                // IsGroupMaster is cleared on every stored device except the one at the
                // coordinator address.
                orderedListOfDevices = Models.Devices.ToList();

                // mark this to true to indicate if the device is in the group mp
                foreach (var device in orderedListOfDevices)
                {
                    device.IsGroupMaster = device.NetworkAddress == coordinatorAddress;
                    await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
                }

                var group = Models.Groups.First(g => g.GroupId == groupId);
                // The stored CRC is the one computed from the table that was just written, so it
                // only changes after a successful write.
                group.GroupTableCrc = BitHelper.BytesToHex(groupTableOfOrderedDevices.Crc);

                //look up the device that is coorinator's cloudId - from the devices that are actually valid in the group
                var coordinator = orderedListOfDevices.FirstOrDefault(d => d.NetworkAddress == coordinatorAddress);

                group.CoordinatorId = coordinator == null ? null : coordinator.CloudId;

                await Models.Groups.UpdateAsync(group).ConfigureAwait(false);
            }

            return success;
        }

        protected NetworkAddress GetGroupMonitorAddress(string groupKey, bool useAppSelected = false)
        {
            NetworkAddress foundAddress = null;

            var group = Models.Groups.First(g => g.CloudId == groupKey);

            // A user-defined monitor wins unless the caller asks for the app-selected one. If that
            // device is no longer in the model, the address stays null and the computed choice
            // below is used.
            if (group.Flags.HasFlag(GroupFlags.HasUserDefinedGroupMonitor) && !useAppSelected)
            {
                // find coordinator id
                var groupMonitorId = group.CoordinatorId;
                var groupMonitorDevice = Models.Devices.FirstOrDefault(d => d.CloudId == groupMonitorId);
                if (groupMonitorDevice != null)
                {
                    foundAddress = groupMonitorDevice.NetworkAddress;
                }
            }

            if (foundAddress == null)
            {
                var deviceList = Models.Devices.ToList();
                foundAddress = GetAddressOfShortestLongestDistance(deviceList);
            }

            return foundAddress;
        }

        /// <summary>
        /// Searches through a list of devices to find the device with the shortest longest distance
        /// </summary>
        /// <param name="groupDevices"></param>
        /// <returns>The NetworkAddress of that device</returns>
        protected NetworkAddress GetAddressOfShortestLongestDistance(List<Device> groupDevices)
        {
            NetworkAddress foundAddress = null;
            // An empty list returns null. A single device is returned whether or not it is line
            // powered. With several devices and none line powered, no candidate is evaluated and
            // null is returned.
            if (groupDevices.Count() == 1)
            {
                // if only one device returns it - even if it doesn't have coordinates.
                foundAddress = groupDevices.First().NetworkAddress;
            }
            else if (groupDevices.Count() > 1)
            {
                int shortestLongestDistance = Int32.MaxValue;
                // Only line powered devices can be picked, but every device, including battery
                // ones, counts toward each candidate's longest distance.
                foreach (var device in groupDevices.Where(dev => dev.IsLinePowered))
                {
                    int longestDistanceForDevice = 0;
                    foreach (var otherDevice in groupDevices)
                    {
                        // don't evaluate the device against itself, since distance will always be 0
                        if (device.CloudId != otherDevice.CloudId)
                        {
                            // this is easier to read - will probably get optimized out in the build
                            var xDistance = device.GroupCoordinates.X - otherDevice.GroupCoordinates.X;
                            var yDistance = device.GroupCoordinates.Y - otherDevice.GroupCoordinates.Y;

                            // This is the squared distance. Comparing squares gives the same order
                            // as true distances and avoids a square root; for example, offsets of
                            // 3 and 4 give 25, where the true distance is 5.
                            var currentDistance = xDistance * xDistance + yDistance * yDistance;
                            if (currentDistance > longestDistanceForDevice)
                            {
                                longestDistanceForDevice = currentDistance;
                            }
                        }
                    }

                    // The strict comparison keeps the earliest candidate on a tie, so the result
                    // depends on the list order.
                    if (longestDistanceForDevice < shortestLongestDistance)
                    {
                        shortestLongestDistance = longestDistanceForDevice;
                        foundAddress = (device).NetworkAddress;
                    }
                }
            }
            return foundAddress;
        }

        /// <summary>
        /// Builds an ordered list of devices based on the algorithm defined below
        /// 
        ///1. Repeatedly pick the line powered device with the shortest longest distance
        ///    to all remaining line powered and battery devices.
        ///2. Add all Non-powered, battery, devices.
        ///</summary>

        protected List<Device> DevicesSortedByDistance(Dictionary<string, Device> groupDevices)
        {
            var sortedGroupDevices = new List<Device>();
            // Both sets are ordered by dictionary key, so ties in the distance search and the
            // order of battery rows are repeatable from run to run.
            var linePowered = groupDevices.Where(dev => dev.Value.IsLinePowered).OrderBy(dev => dev.Key).Select(dev => dev.Value);
            var noBattery = groupDevices.Where(dev => !dev.Value.IsLinePowered).OrderBy(dev => dev.Key).Select(dev => dev.Value);

            var orderedNetworkAddresses = new List<NetworkAddress>();
            // Each pass picks the best remaining line powered device, measured against the
            // remaining line powered devices plus all battery devices. For example, with powered
            // A, B, C, A is picked among A, B, C, then the next pick comes from B and C only.
            while (linePowered.Count() > 0)
            {
                // combine line powered and non powered to find shortest longest
                var allDevices = linePowered.ToList();
                allDevices.AddRange(noBattery);
                var currentCoordinatorAddress = GetAddressOfShortestLongestDistance(allDevices);
                orderedNetworkAddresses.Add(currentCoordinatorAddress);
                // remove this item from the list
                linePowered = linePowered.Where(dev => !orderedNetworkAddresses.Contains(dev.NetworkAddress));
            }

            //now put the leftover devices into the list
            foreach (NetworkAddress networkAddress in orderedNetworkAddresses)
            {
                // The sorted addresses are mapped back to devices by address. Any address that
                // matches no device is skipped.
                var sortedDevice = groupDevices.Values.FirstOrDefault(d => d.NetworkAddress == networkAddress);
                if (sortedDevice != null)
                {
                    sortedGroupDevices.Add(sortedDevice);
                }
            }

            // Battery devices always follow all line powered devices, in key order.
            sortedGroupDevices.AddRange(noBattery);

            return sortedGroupDevices;
        }

        /// <summary>
        /// Discovers the group through its group master once any line powered device of it is
        /// commissioned, otherwise through any of its line powered devices, as the active state
        /// connection chooses.
        /// </summary>
        protected Task DiscoverGroup(string groupKey)
        {
            var connectToGroupMonitor = Models.Devices.ToList().Any(d => d.IsLinePowered && d.IsCommissioned);
            return DiscoverGroup(groupKey, connectToGroupMonitor);
        }

        /// <summary>
        /// Checks for devices that are powered by battery in a group and discovers them if they are present.
        /// tryDone lets the view cancel the search (the discovery is then done early); isDiagnosticRun
        /// also wakes and discovers the battery devices.
        /// </summary>
        protected Task DiscoverGroup(string groupKey, bool connectToGroupMonitor, bool tryDone = false, bool isDiagnosticRun = true, string intentForTryAnyDevice = null)
        {
            // This overload uses the default per-device discovery and gives no notify callback, no
            // chosen coordinator and no external client.
            return DiscoverGroup(groupKey, connectToGroupMonitor, async (fClient, fDevice, fDeviceId) => { return await DiscoverGroupDeviceAsync(fClient, fDevice, fDeviceId); }, null, tryDone, isDiagnosticRun, null, intentForTryAnyDevice);
        }

        /// <summary>
        /// Discovers the group through its group master with the given per-device discovery.
        /// Battery devices are discovered only with attemptBatteryDiscovery; fWakeUpLowPowerDevices
        /// false leaves the sensors to be woken by hand. The BLE key of the connection is always
        /// validated, so refreshDeviceNetkey is the name another version gives that step.
        /// </summary>
        protected Task<bool> DiscoverGroup(string groupKey,
            Func<RedboxBleClient, Device, DeviceId, Task<Device>> fDiscoverDevice,
            bool fWakeUpLowPowerDevices = true, bool attemptBatteryDiscovery = true, bool refreshDeviceNetkey = true)
        {
            return DiscoverGroup(groupKey, true, fDiscoverDevice, null, false, attemptBatteryDiscovery,
                wakeUpLowPowerDevices: fWakeUpLowPowerDevices);
        }

        /// <summary>
        /// A quickDiscover searches for a device of the group silently and for at most
        /// QuickDiscoverScanTimeout, so it never waits on the user to come near the group.
        /// </summary>
        protected async Task<bool> DiscoverGroup(string groupKey,
            bool connectToGroupMonitor,
            Func<RedboxBleClient, Device, DeviceId, Task<Device>> discoverGroupDeviceTasks,
            Action<string, bool> discoverGroupDeviceNotifyAction = null,
            bool isCancelable = false, bool includeBatteryDevices = true, RedboxDevice gc = null, string intentForTryAnyDevice = null, bool respondWithBehaviors = true, RedboxBleClient externalClient = null,
            bool quickDiscover = false, bool wakeUpLowPowerDevices = true)
        {
            // If we have line powered devices then discover them.
            var devicesInGroup = Models.Devices;
            var linePoweredDevices = devicesInGroup.Where(d => d.IsLinePowered).ToArray();
            var sensorsSelector = DeviceFilterFromType(BatteryDeviceType.Sensor);
            var batteryPoweredSensors = devicesInGroup.Where(sensorsSelector);
            var canceled = false;
            // set to 0 for default in case there is no RF channel defined
            int groupRfChannel = 0;

            // An empty model still sends discoverCompleted, so the view leaves its waiting state.
            if (!devicesInGroup.Any())
            {
                RespondWithError(AppResources.GroupNoDevice);
                Respond("groups:discoverCompleted", groupKey);
                return false;
            }

            var success = false;

            // This runs only after a connection is made. The group RF channel is read from the
            // first line powered device, and the sensors are then woken and discovered on that
            // channel.
            Func<RedboxBleClient, Task> connectedAction = async fClient =>
            {
                if (includeBatteryDevices)
                {
                    // setting this may have been set up from connection to switches, store that value and pass it in there 
                    // this was previously only calling back to WakeAndDiscoverSensors which eventually invokes DiscoverBatterDevice which had logic
                    // preventing it from being overridden
                    if (linePoweredDevices.Length > 0)
                        groupRfChannel = await GetRFChannel(fClient, linePoweredDevices[0]).ConfigureAwait(false);

                    // Discover the low power sensors
                    var sensorResult = await WakeAndDiscoverSensors(groupKey, discoverGroupDeviceTasks, fClient, batteryPoweredSensors, groupRfChannel, wakeUpLowPowerDevices).ConfigureAwait(false);

                    if (discoverGroupDeviceNotifyAction != null)
                        discoverGroupDeviceNotifyAction(groupKey, sensorResult);
                }
            };

            if (externalClient == null)
            {
                await OnGroupMasterOrAnyLinePoweredOf(groupKey, connectToGroupMonitor, connectedAction, stableNetwork =>
                {
                    // Cancellation is reported only when the caller allowed it and the network did
                    // not come up stable. Otherwise the method carries on to switch discovery with
                    // success set to false.
                    canceled = isCancelable && !stableNetwork;
                    success = stableNetwork;

                    return Task.FromResult(0);
                }, gc, intentForTryAnyDevice, quickDiscover, quickDiscover ? QuickDiscoverScanTimeout : -1).ConfigureAwait(false);

                if (canceled)
                {
                    return false;
                }
            }
            else
            {
                // if this controller was called with an external client already open, just run the actions here. 
                await connectedAction(externalClient).ConfigureAwait(false);
            }

            if (includeBatteryDevices)
            {
                // Overall success needs both the line powered connection and every switch to be
                // discovered.
                var discoveredLinePowered = success;
                // discover the switches for the current group
                var discoveredSwitches = await ForEachBatteryDeviceIn(BatteryDeviceType.Switch, devicesInGroup, async (device, client) =>
                {
                    // if device.RFChannel has value this is switch or gc has already been connected to and we should not change the
                    // rf channel based on group preference. If it is 0, then we should adjust the channel like done in sensors.
                    // writing RF channel is only done on discovery if it has not been determined previously - likely too intensive
                    // to do this with every connect - use only when needed.
                    if (device.RFChannel == 0)
                    {
                        // This overwrites the shared groupRfChannel, so a channel read here also
                        // applies to the switches handled after this one.
                        groupRfChannel = await GetRFChannel(client, device).ConfigureAwait(false);
                    }

                    return await DiscoverBatteryDevice(client, device, BatteryDeviceType.Switch, groupKey, groupRfChannel, discoverGroupDeviceTasks, true).ConfigureAwait(false);
                },
                async (device, isConnected) =>
                {
                    // Only a device that was actually connected has its discovered values saved.
                    if (isConnected)
                    {
                        // if the device is connected, store its discovered values
                        await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
                    }

                }).ConfigureAwait(false);

                success = discoveredLinePowered && discoveredSwitches;
            }

            if (respondWithBehaviors)
            {
                RespondWithBehaviors(groupKey, true);
            }

            // The group is marked stable only on full success. discoverCompleted is sent in either
            // case.
            if (success)
            {
                var group = Models.Groups.First(g => g.CloudId == groupKey);
                group.IsStable = true;
                await Models.Groups.UpdateAsync(group).ConfigureAwait(false);
            }

            Respond("groups:discoverCompleted", groupKey);

            return success;
        }
        /// <summary>
        /// Wakes sensors individually and discovers min sample and data periods.
        /// Individual wake up of sensors is currently required due to issues waking multiple sensors simultaneously.
        /// </summary>
        /// <param name="discoverDeviceTasks"></param>
        /// <param name="groupKey">Group global ID (string GUID).</param>
        /// <param name="client"></param>
        /// <returns></returns>
        private async Task<bool> WakeAndDiscoverSensors(string groupKey, Func<RedboxBleClient, Device, DeviceId, Task<Device>> discoverGroupDeviceTasks, RedboxBleClient client, IEnumerable<Device> batteryPoweredSensors, int groupRfChannel, bool wakeUpLowPowerDevices = true)
        {
            // A failed wake-up still lets each sensor be tried, but the overall result is false.
            bool success = true;

            // Waking up using source discovery packets on a group requires waking up the devices individually.
            try
            {
                // Wakes up low power devices if needed, unless the caller leaves them to be woken by hand.
                if (wakeUpLowPowerDevices)
                {
                    await WakeupLowPowerDevicesIfNecessary(client).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to wakeup low power devices: {ex}");
                success = false;
            }

            // Sensors are handled one at a time. A failure on one does not stop the rest, and it
            // makes the result false.
            foreach (var sensor in batteryPoweredSensors)
            {
                var discovered = await DiscoverBatteryDevice(client, sensor, BatteryDeviceType.Sensor, groupKey, groupRfChannel, discoverGroupDeviceTasks).ConfigureAwait(false);
                success = success && discovered;
            }

            return success;
        }

        /// <summary>
        /// Reads the RF channel of the unit the client is connected to, which is the channel of its
        /// group. Devices before API version 4 have no RF settings to read, and 0 (unknown) is
        /// returned, so the stored channels are kept.
        /// </summary>
        protected async Task<int> GetRFChannel(RedboxBleClient client, Device device)
        {
            if (device.nLaApiVersion < AirApiVersion.Version4)
            {
                return 0;
            }

            var rfSettingsPayload = await client.ReadRfSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
            return (int)rfSettingsPayload.Channel;
        }

        /// <summary>
        /// Leaves active state: stops the keep-alive loop, closes the dedicated link and clears the
        /// active client, so the next ConnectToActiveState opens a new one.
        /// </summary>
        protected async Task DisconnectFromActiveState()
        {
            try
            {
                _activeModeCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            if (IsClientInActiveState)
            {
                await ActiveStateClient.DisconnectAsync().ConfigureAwait(false);
            }

            ActiveStateClient = null;
        }

        /// <summary>
        /// Runs a sequence of Bluetooth commands on the active state client and returns its result.
        /// The client is marked busy while it runs, so sequences never interleave; when another one
        /// holds it, waitIfBusy waits for it, otherwise false is returned at once. A missing link, an
        /// error or no result within responseTimeOutSecs calls onFailure(false), a cancel
        /// onFailure(true), and false is returned.
        /// </summary>
        protected async Task<bool> RespondToPendingBluetoothCommands(bool waitIfBusy, string commandName,
            Func<RedboxBleClient, Task<bool>> commands, Func<bool, Task> onFailure,
            int responseTimeOutSecs = RESPONSE_TIMEOUT_SECONDS)
        {
            while (IsActiveStateClientBusy)
            {
                if (!waitIfBusy)
                {
                    Log.Info($"{commandName}: skipped, the active state client is busy");
                    return false;
                }

                await Task.Delay(100).ConfigureAwait(false);
            }

            if (!IsClientInActiveState)
            {
                Log.Error($"{commandName}: no active state connection");
                await onFailure(false).ConfigureAwait(false);
                return false;
            }

            IsActiveStateClientBusy = true;
            try
            {
                var commandsTask = commands(ActiveStateClient);
                var finished = await Task.WhenAny(commandsTask, Task.Delay(TimeSpan.FromSeconds(responseTimeOutSecs))).ConfigureAwait(false);
                if (finished != commandsTask)
                {
                    Log.Error($"{commandName}: no result within {responseTimeOutSecs} s");
                    await onFailure(false).ConfigureAwait(false);
                    return false;
                }

                return await commandsTask.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                await onFailure(true).ConfigureAwait(false);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"{commandName} failed: {ex}");
                await onFailure(false).ConfigureAwait(false);
                return false;
            }
            finally
            {
                IsActiveStateClientBusy = false;
            }
        }

        private async Task<bool> DiscoverBatteryDevice(RedboxBleClient client, Device device, BatteryDeviceType batteryDeviceType, string groupKey, int groupRfChannel, Func<RedboxBleClient, Device, DeviceId, Task<Device>> discoverGroupDeviceTasks, bool isBleConnectedDevice = false)
        {
            // override any group RF channel if it has been determined by the channel for the switches that is already known. If the switches are disconnected
            // we use the channel cache for that RF channel. Setting.
            if (groupRfChannel != 0)
            {
                device.RFChannel = groupRfChannel;
            }

            var deviceId = device.CloudId;
            var discoveryInfo = new DeviceDiscoveryInfo(device.CloudId);

            try
            {
                var deviceDiscovered = await DiscoverGroupDeviceAsync(client, device, discoverGroupDeviceTasks, isBleConnectedDevice: isBleConnectedDevice)
                    .ConfigureAwait(false);

                discoveryInfo.Info = BuildCommonDeviceAdditionalInfos(deviceDiscovered);

                // We call an update for every device.  We do not want to send a notification, because these are updated when the group is re-rendered.
                await Models.Devices.UpdateAsync(deviceDiscovered, true).ConfigureAwait(false);
                Respond("groups:deviceDiscovery", discoveryInfo);
            }
            catch (NoPacketResponseReceivedException exception)
            {
                AppAnalytics.TrackException(
                    exception,
                    $"Cannot contact {batteryDeviceType}",
                    new Dictionary<string, string> { { "groupKey", groupKey }, { "deviceId", deviceId } }
                    );
                // The error is recorded in the flags rather than rethrown, so the caller can
                // continue with the next device.
                discoveryInfo.Flags |= ErrorReasons.CannotContactDevice;
                Log.ErrorException($"Cannot contact {batteryDeviceType}: {deviceId}", exception);
            }
            catch (FormatException exception)
            {
                AppAnalytics.TrackException(
                    exception,
                    "Malformed packet",
                    new Dictionary<string, string> { { "groupKey", groupKey }, { "deviceId", deviceId } }
                    );
                discoveryInfo.Flags |= ErrorReasons.MalformedMetadata;
                Log.ErrorException("Packet is malformed.", exception);
            }

            Respond("groups:deviceDiscovery", discoveryInfo);

            // Any recorded error reason makes this false, including one added by the catch blocks
            // above.
            return discoveryInfo.Flags == ErrorReasons.None;
        }
    }
}
