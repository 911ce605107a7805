using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
    using System.Diagnostics;

    using ZalviRen.Redbox.Application.Controllers.Common;
    using ZalviRen.Redbox.Application.Models;
    using ZalviRen.BluetoothLE.Zone.Comm;
    using ZalviRen.Foundation.BluetoothLE;
    using ZalviRen.nLight.Ids;
    using ZalviRen.Redbox.Application.Enums;
    using ZalviRen.nLight.SensorNet.Capabilities;
    using ZalviRen.nLight.SensorNet.Packets.Metadata;
    using ZalviRen.Utils.Logging;
    using ZalviRen.nLight.SensorNet.Packets.Redbox;
    using ZalviRen.nLight.SensorNet.Packets.Settings;
    using ZalviRen.nLight.SensorNet.Redbox;
    using ZalviRen.Redbox.Application.Models.ApplicationTypes;
    using ZalviRen.Utils.Threading;
    using ZalviRen.nLight.SensorNet.TriggerEffect;
    using Newtonsoft.Json;
    using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;

    /// <summary>
    /// Establishes base controller functionality specific to Redbox use cases.
    /// </summary>
    public abstract partial class BaseController : CommonBaseController
    {
        /// <summary>
        /// Each payload is read again only when its CRC in crcPayload differs from the cached copy
        /// on the device, which keeps the number of BLE reads down.
        /// </summary>
        private async Task DiscoverSettingsUsingPayloadsCrc(RedboxBleClient client, Device device, DeviceId deviceId, PayloadsCrcPayload crcPayload)
        {
            if (DeviceCapabilitiesMismatch(device, crcPayload))
            {
                device.CapabilitiesPayload = await client.ReadCapabilitiesAsync(deviceId)
                                                   .ConfigureAwait(false);
            }

            if (DeviceFirmwareVersionMismatch(device, crcPayload))
            {
                device.FirmwareVersionPayload = await client.GetFirmwareVersion(deviceId)
                                                   .ConfigureAwait(false);
            }

            if (DeviceDefaultSettingsMismatch(device, crcPayload))
            {
                device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(deviceId)
                                                   .ConfigureAwait(false);
            }

            // HasMasterSettings is read from DefaultSettingsPayload after the refresh above, so it
            // has to stay after that step. It must also be non-null at this point.
            if (device.DefaultSettingsPayload.SettingFormatKey.HasMasterSettings && DeviceMasterSettingsMismatch(device, crcPayload))
            {
                device.MasterSettingsPayload = await client.ReadMasterSettingsAsync(deviceId)
                                                   .ConfigureAwait(false);
            }

            // MultipliedTriggerEffectCapacity limits how many entries are taken from the table
            // that was read.
            if (device.TriggerEffectCapacity > 0 && DeviceTriggerEffectMismatch(device, crcPayload))
            {
                var table = await client.ReadCompleteTriggerEffect(deviceId).ConfigureAwait(false);

                device.TriggerEffectAssociationCollection = table.GetValues(device.MultipliedTriggerEffectCapacity);
            }

            if ((device.HasCapability(CapabilityType.ZeroTenVLatch) || device.HasCapability(CapabilityType.ZeroTenVUnLatch))
                && DeviceAirLocalSettingsMismatch(device, crcPayload))
            {
                device.AirLocalSettings = new List<WideBitmaskChannelPayload>();

                // Poles are numbered from 1 on the device, so poleIndex + 1 is used. For example, a
                // PoleCount of 2 reads channels 1 and 2.
                for (int poleIndex=0; poleIndex < device.PoleCount; poleIndex ++)
                {
                    device.AirLocalSettings.Add(await client
                                                    .ReadAirLocalSettingsAsync(deviceId, poleIndex + 1)
                                                    .ConfigureAwait(false));
                }
            }

            // A bad preset scene token is logged and reported but not rethrown, so discovery still
            // completes. In that case PresetSceneTokens keeps its previous value.
            if (device.SupportsScenePhase1 && DeviceAirScenesMismatch(device, crcPayload))
            {
                try
                {
                    device.PresetSceneTokens = await client.ReadPresetSceneTokens(deviceId)
                                          .ConfigureAwait(false);
                }
                catch (DataMisalignedException e)
                {
                    AppAnalytics.TrackException(e, "Bad preset scene token");
                    Log.Error(e.ToString());
                }
            }
        }

        /// <summary>
        /// Discovers the main payloads for a group device using the client for communication.
        /// </summary>
        /// <param name="client">
        /// The client used to communicate with the device.
        /// </param>
        /// <param name="device">
        /// The device for which to discover the payloads.
        /// </param>
        /// <param name="deviceId">
        /// The unique address of the device.
        /// </param>
        /// <returns>
        /// Returns the updated device.
        /// </returns>
        protected async Task<Device> DiscoverGroupDeviceMainPayloadsAsync(RedboxBleClient client, Device device, DeviceId deviceId)
        {
            device.CapabilitiesPayload = await client
                .ReadCapabilitiesAsync(deviceId)
                .ConfigureAwait(false);
            device.ModelNameAndDateCodePayload = await client
                .ReadModelNameAndDateCodeAsync(deviceId)
                .ConfigureAwait(false);
            device.FirmwareVersionPayload = await client.GetFirmwareVersion(deviceId)
                .ConfigureAwait(false);

            var userLabelAndFirmwareNumberPayload = await client
                .ReadUserLabelAndFirmwareNumberAsync(deviceId)
                .ConfigureAwait(false);

            device.Label = userLabelAndFirmwareNumberPayload.GetUserLabel();
            device.FirmwareProductNumber = userLabelAndFirmwareNumberPayload.GetFirmwareMetadata();

            device.DefaultSettingsPayload = await client
                .ReadDefaultSettingsAsync(deviceId)
                .ConfigureAwait(false);

            // Master settings are read only when the default settings format reports that they
            // exist.
            if (device.DefaultSettingsPayload.SettingFormatKey.HasMasterSettings)
            {
                device.MasterSettingsPayload = await client.ReadMasterSettingsAsync(deviceId)
                    .ConfigureAwait(false);
            }

            return device;
        }

        /// <summary>
        /// Discovers the RF channel of a group device using the client for communication.
        /// </summary>
        /// <param name="client">
        /// The client used to communicate with the device.
        /// </param>
        /// <param name="device">
        /// The device for which to discover the RF channel.
        /// </param>
        /// <param name="deviceId">
        /// The unique address of the device.
        /// </param>
        /// <returns>
        /// Returns the updated device.
        /// </returns>
        protected async Task<Device> DiscoverGroupDeviceRfChannelAsync(RedboxBleClient client, Device device, DeviceId deviceId)
        {
            device.CapabilitiesPayload = await client
                .ReadCapabilitiesAsync(deviceId)
                .ConfigureAwait(false);

            // The RF settings are read only from devices at API version 4 or later. On older
            // devices RFChannel is left unchanged.
            if(device.nLaApiVersion >= AirApiVersion.Version4)
            {
                var rfSettingsPayload = await client.ReadRfSettingsAsync(deviceId)
                       .ConfigureAwait(false);
                device.RFChannel = (int)rfSettingsPayload.Channel;
            }

            return device;
        }

        /// <summary>
        /// Reads the legacy group table from a device through its ble client.
        /// </summary>
        /// <param name="groupKey">
        /// The unique key of the group for which to read the group table.
        /// </param>
        /// <returns>
        /// Returns the legacy group table.
        /// </returns>
        protected async Task<LegacyGroupTable> ReadLegacyGroupTable(string groupKey)
        {
            LegacyGroupTable table = null;
            // The table is captured from inside the connection callback. It stays null if the
            // master is never found or the connection fails, because the failure handler only
            // logs.
            await this.OnGroupMasterOf(groupKey, async client => { table = await client.ReadLegacyGroupTable().ConfigureAwait(false); }, taskCancelled =>
                {
                    Log.Error("Could not read group table");
                    return TaskTools.NoOp(); }).ConfigureAwait(false);

            // A failure is reported to the caller as an exception, so null is never returned.
            if (table == null)
            {
                throw new BleCommunicationsException("Could not read group table");
            }

            return table;
        }

        /// <summary>
        /// Writes the legacy group table to specified device.
        /// </summary>
        /// <param name="client">
        /// The client used to communicate with the device.
        /// </param>
        /// <param name="groupTable">
        /// The group table.
        /// </param>
        /// <param name="clone">
        /// <value>true</value> if should trigger cloning to linked devices (if in a group); otherwise, <value>false</value>.
        /// </param>
        /// <returns>
        /// <value>true</value> if the group table was successfully written to the device; otherwise, <value>false</value>.
        /// </returns>
        protected async Task<bool> WriteLegacyGroupTable(RedboxBleClient client, LegacyGroupTable groupTable, bool clone = true)
        {
            // NOTE: The returned content, required for client, here is not retrieved since the write done is directly to
            // the object while enumerating. Instead, these values are used to validate the data previously written in
            // table object is the same as what the device has stored.
            await client.WriteLegacyGroupTableAsync(groupTable).ConfigureAwait(false);

            // Check group table CRC.
            var retrieved = await client.CheckGroupTableIntegrityAsync(DeviceId.RedboxConnectedId, groupTable.Crc).ConfigureAwait(false);

            // if we were successful, clone the data to the group.
            if (clone && retrieved)
            {
                // Cloning to the group starts only after the CRC check has passed. The &&
                // short-circuits, so a failed clone request skips the wait, and the method returns
                // false.
                retrieved = retrieved && await client.CloneGroupTableAsync().ConfigureAwait(false);
                retrieved = retrieved && await client.WaitForGroupTableCloneAsync().ConfigureAwait(false);
            }

            return retrieved;
        }

        /// <summary>
        /// Reads the group table from a device through its ble client.
        /// </summary>
        /// <param name="groupKey">
        /// The unique key of the group for which to read the group table.
        /// </param>
        /// <returns>
        /// Returns the group table.
        /// </returns>
        protected async Task<GroupTable> ReadGroupTable(string groupKey)
        {
            GroupTable table = null;
            // The table is captured from inside the connection callback. It stays null if the
            // master is never found or the connection fails, because the failure handler only
            // logs.
            await this.OnGroupMasterOf(groupKey, async client => { table = await client.ReadGroupTable().ConfigureAwait(false); }, taskCancelled =>
            {
                Log.Error("Could not read group table");
                return TaskTools.NoOp();
            }).ConfigureAwait(false);

            // A failure is reported to the caller as an exception, so null is never returned.
            if (table == null)
            {
                throw new BleCommunicationsException("Could not read group table");
            }

            return table;
        }

        /// <summary>
        /// Writes the group table to specified device.
        /// </summary>
        /// <param name="client">
        /// The client used to communicate with the device.
        /// </param>
        /// <param name="groupTable">
        /// The group table.
        /// </param>
        /// <param name="clone">
        /// <value>true</value> if should trigger cloning to linked devices (if in a group); otherwise, <value>false</value>.
        /// </param>
        /// <returns>
        /// <value>true</value> if the group table was successfully written to the device; otherwise, <value>false</value>.
        /// </returns>
        protected async Task<bool> WriteGroupTable(RedboxBleClient client, GroupTable groupTable, bool clone = true)
        {
            // NOTE: The returned content, required for client, here is not retrieved since the write done is directly to
            // the object while enumerating. Instead, these values are used to validate the data previously written in 
            // table object is the same as what the device has stored.
            await client.WriteGroupTable(groupTable).ConfigureAwait(false);

            // Check group table CRC.
            var retrieved = await client.CheckGroupTableIntegrityAsync(DeviceId.RedboxConnectedId, groupTable.Crc).ConfigureAwait(false);

            // if we were successful, clone the data to the group.
            if (clone && retrieved)
            {
                // Cloning to the group starts only after the CRC check has passed. The &&
                // short-circuits, so a failed clone request skips the wait, and the method returns
                // false.
                retrieved = retrieved && await client.CloneGroupTableAsync().ConfigureAwait(false);
                retrieved = retrieved && await client.WaitForGroupTableCloneAsync().ConfigureAwait(false);
            }
            return retrieved;
        }

        private async Task ScanResponseSearchTimeout(string groupKey, Guid cancellationId, CancellationToken token)
        {
            // After 5 seconds without cancellation the view is asked to search for access points.
            // Cancelling the token ends the delay with TaskCanceledException, and nothing is sent.
            await  Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);

            // inform view that we need to be far from the group monitor.
            this.Respond("accessPoints:search", new { groupKey, cancellationId });
        }

        private async Task GroupMasterSearchTimeout(string groupKey, Guid cancellationId, CancellationToken token, bool thenConnectToAnyDevice = false, string intent = null)
        {
            // The view is told the group is far away only after 2 seconds without a matching scan
            // response. When the scan finishes earlier, the caller cancels the token and the
            // message is never sent.
            await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);

            // This picks the first known device of the group flagged as group master. If no such
            // device exists, the message is sent without
            // aggregateCloudDeviceId.
            var connectToDevice = this.Models.Devices.Where(device => device.IsGroupMaster && device.GroupCloudId == groupKey).FirstOrDefault();

            var aggregateCloudDeviceId = connectToDevice != null ? connectToDevice.CloudId : null;
            // notify group is far from target device
            if(connectToDevice != null)
                this.Respond("accessPoints:search", new { groupKey, aggregateCloudDeviceId, cancellationId, thenConnectToAnyDevice, intent });
            else
                this.Respond("accessPoints:search", new { groupKey, cancellationId, thenConnectToAnyDevice, intent });
        }

        /// <summary>
        /// Subscribes and waits for a scan response packet of the specified type.  Once a scan response packet 
        /// of the specified type is received, a redbox device is returned.  If the operation is canceled, <value>null</value>
        /// is returned instead.
        /// </summary>
        /// <param name="groupKey">
        /// The unique key of the group to search.
        /// </param>
        /// <param name="silently">
        /// True to disable sending fancy push updates to the UI (such as, far from, close to, and connected to...); otherwise, <value>false</value>.
        /// </param>
        /// <param name="groupMonitorAddress">An optional network address of the group monitor if the search is directed to a specific group monitor.</param>
        /// <param name="scanTimeout">An optional timeout, in milliseconds, after which the search is canceled; -1 for none.</param>
        /// <param name="firstSearchDelay">True to wait FirstSearchDelaySeconds before searching, for a group master that has just restarted.</param>
        /// <returns>
        /// The <see cref="RedboxDevice"/>.
        /// </returns>
        protected async Task<RedboxDevice> WaitForGroupMaster(string groupKey, bool silently = false, NetworkAddress groupMonitorAddress = null, bool thenConnectToAnyDevice = false, string intent = null, int scanTimeout = -1, bool firstSearchDelay = false)
        {
            if (firstSearchDelay)
            {
                await Task.Delay(TimeSpan.FromSeconds(FirstSearchDelaySeconds)).ConfigureAwait(false);
            }

            // ById is used without a null check, so groupKey must name a group already known to
            // the models.
            GroupId groupId = this.Models.Groups.ById(groupKey).GroupId;
            // A device matches only when its group id equals this group's id and it advertises the
            // group master flag.
            Predicate<RedboxDevice> predicate = s => (ImmutableBinaryId)s.GroupId == (ImmutableBinaryId)groupId
                                                     && s.Flags.HasFlag(RedboxDeviceFlags.IsGroupMaster);

            // Passing a group monitor address narrows the search to that one monitor of the group.
            // The group master flag is then no longer required. The comparison goes through
            // ImmutableBinaryId, so a null address leaves the master predicate in place.
            if (groupMonitorAddress != (ImmutableBinaryId)null)
            {
                predicate = s => (ImmutableBinaryId)s.GroupId == (ImmutableBinaryId)groupId
                                 && s.Flags.HasFlag(RedboxDeviceFlags.IsGroupMonitor)
                                 && (ImmutableBinaryId)s.NetworkAddress == (ImmutableBinaryId)groupMonitorAddress;
            }

            // This source is separate from the scan source because it only cancels the "far from"
            // notification. Cancelling it in the finally block must never stop the scan itself.
            CancellationTokenSource approachGMsource = new CancellationTokenSource();
            // A non-negative scanTimeout makes the token cancel itself after that many
            // milliseconds, and the wait below then ends in the TaskCanceledException branch and
            // returns null. With the default of -1 the search only stops when the user cancels it
            // through the registered cancellation id.
            CancellationTokenSource source = scanTimeout > -1 ? new CancellationTokenSource(scanTimeout) : new CancellationTokenSource();
            // The 20000 passed here is separate from scanTimeout. Cancellation of the search
            // itself always comes from source.Token.
            var task = Ble.WaitForScanResponseDevice(predicate, source.Token, 20000);
            // Registering the task with its source gives the view a cancellationId. The view uses
            // that id to cancel the search. The id is also sent with every accessPoints message,
            // so replies can be matched to this search.
            var cancellationId = this.App.RegisterCancellableTask(task, source);
            Task delayTask = null;

            // Schedule an task to notify group is far from, if we don't find the device within the timeout (2 seconds by default).
            if (!silently)
            {
                delayTask = GroupMasterSearchTimeout(
                    groupKey,
                    cancellationId,
                    approachGMsource.Token,
                    thenConnectToAnyDevice,
                    intent
                );
            }

            try
            {
                return await task.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                if (!silently)
                {
                    // only inform web page that request has been canceled by user.
                    this.Respond("accessPoints:searchCanceledByUser", new { cancellationId });
                }
                return null;
            }
            finally
            {
                // Cancelling the delay first and then awaiting it makes sure the "far from"
                // notification task has ended before this method returns. If the delay already ran
                // to completion, the await succeeds and the view is told the search succeeded. If
                // the delay was cancelled, the exception is swallowed and nothing is sent.
                if (!silently && delayTask != null)
                {
                    approachGMsource.Cancel();

                    try
                    {
                        // This line is also reached when the search was cancelled by the user and
                        // the delay had already finished. In that case "searchSucceeded" is sent
                        // after "searchCanceledByUser".
                        await delayTask.ConfigureAwait(false);
                        //Notify Webview search has succeeded
                        this.Respond("accessPoints:searchSucceeded", new { groupKey });
                    }
                    // Handle the task cancellation exception
                    catch (TaskCanceledException) { }
                }
            }
        }

        /// <summary>
        /// Performs work on the group master or any line powered device of the group after connecting to it.  
        /// When the operation is completed, the connection is closed automatically.  In the event of a 
        /// failure to complete the requested task, an optional failure handler can be passed.
        /// </summary>
        /// <param name="delegatedTask">
        /// The function performing the task on the connected device.
        /// </param>
        /// <param name="groupKey">
        /// The unique key of the group matching the group master device.
        /// </param>
        /// <param name="onFailure">
        /// The method to invoke in the event of a failure to complete the task.
        /// </param>
        /// <param name="silently">
        /// True to search without the push updates to the UI; scanTimeout then bounds the search
        /// (-1 for none).
        /// </param>
        /// <returns>
        /// Returns a task.
        /// </returns>
        protected async Task OnGroupMasterOrAnyLinePoweredOf(string groupKey, bool connectToGroupMonitor, Func<RedboxBleClient, Task> delegatedTask, Func<bool, Task> onFailure = null, RedboxDevice client = null, string intentForTryAnyDevice = null, bool silently = false, int scanTimeout = -1)
        {
            RedboxDevice device = null;
            // A device passed in by the caller skips the scan entirely and is connected to
            // directly.
            if (client == null)
            {
                if (connectToGroupMonitor)
                {
                    // When the master is not found, the "far from" notification carries
                    // thenConnectToAnyDevice and the intent, so the view can offer to fall back to
                    // any device of the group.
                    device = await this.WaitForGroupMaster(groupKey, silently, thenConnectToAnyDevice: true, intent: intentForTryAnyDevice, scanTimeout: scanTimeout).ConfigureAwait(false);
                }
                else
                {
                    device = await this.WaitForGroupedLinePoweredDevice(groupKey, silently, scanTimeout).ConfigureAwait(false);
                }

                // When no device is found, onFailure receives true, the same value given for a
                // cancelled task. The connection is never attempted.
                if (device == null)
                {
                    if (onFailure != null)
                    {
                        await onFailure.Invoke(true).ConfigureAwait(false);
                    }

                    return;
                }
            }
            else
            {
                device = client;
            }


            await Ble.WithConnectionTo(
                    device,
                    async bleClient =>
                        {
                            // The BLE key is validated before any delegated work, so the task
                            // never runs on a connection that has not passed the group's key
                            // check.
                            await this.ValidateBleKey(bleClient, groupKey).ConfigureAwait(false);
                            await delegatedTask(bleClient).ConfigureAwait(false);
                        },
                    taskCancelled => onFailure == null ? TaskTools.NoOp() : onFailure(taskCancelled))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Performs work on the group master of the group after connecting to it.  When the operation is completed, 
        /// the connection is closed automatically.  In the event of a failure to complete the requested task, an 
        /// optional failure handler can be passed.
        /// </summary>
        /// <param name="doWork">
        /// The function performing the task on the group master.
        /// </param>
        /// <param name="groupKey">
        /// The unique key of the group matching the group master device.
        /// </param>
        /// <param name="onError">
        /// The method to invoke in the event of a failure to complete the task.
        /// </param>
        /// <returns>
        /// Returns a task.
        /// </returns>
        protected async Task OnGroupMasterOf(string groupKey, Func<RedboxBleClient, Task> doWork, Func<bool, Task> onError = null)
        {
            // Prepare to connect to the group master.
            var device = await this.WaitForGroupMaster(groupKey).ConfigureAwait(false);

            // When no master is found, for example after a user cancel or a scan timeout,
            // onError receives true and no connection is made.
            if (device == null)
            {
                if (onError != null)
                {
                    await onError.Invoke(true).ConfigureAwait(false);
                }

                return;
            }

            await Ble.WithConnectionTo(
                    device,
                    async bleClient =>
                        {
                            // The BLE key is validated before any delegated work, so the task
                            // never runs on a connection that has not passed the group's key
                            // check.
                            await this.ValidateBleKey(bleClient, groupKey).ConfigureAwait(false);
                            await doWork(bleClient).ConfigureAwait(false);
                        },
                    taskCancelled => onError == null ? TaskTools.NoOp() : onError(taskCancelled))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Performs work on the specified edge device after connecting to it.  When the operation is completed, 
        /// the connection is closed automatically.  In the event of a failure to complete the requested task, an 
        /// optional failure handler can be passed.
        /// </summary>
        /// <param name="device">
        /// The unique device to which to connect.
        /// </param>
        /// <param name="delegatedTask">
        /// The function performing the edge device task.
        /// </param>
        /// <param name="onFailure">
        /// The method to invoke in the event of a failure to complete the task.
        /// </param>
        /// <returns>
        /// Returns a task.
        /// </returns>
        protected async Task OnEdgeDevice(EdgeDevice device, Func<RedboxBleClient, Task> delegatedTask, Func<bool, Task> onFailure = null)
        {
            // Prepare to connect to the edge device.
            var edgeDevice = await this.WaitForEdgeDevice(device).ConfigureAwait(false);

            // When the edge device is not found, onFailure receives true and no connection is
            // made.
            if (edgeDevice == null)
            {
                if (onFailure != null)
                {
                    await onFailure.Invoke(true).ConfigureAwait(false);
                }

                return;
            }

            await Ble.WithConnectionTo(
                    edgeDevice,
                    async bleClient =>
                    {
                        // An edge device is validated with no group key, because it is not
                        // addressed through a group.
                        await this.ValidateBleKey(bleClient, null).ConfigureAwait(false);
                        await delegatedTask(bleClient).ConfigureAwait(false);
                    },
                    taskCancelled => onFailure == null ? TaskTools.NoOp() : onFailure(taskCancelled))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a function capable of filtering in only devices of the specified battery device type.
        /// </summary>
        /// <param name="batteryDeviceType">
        /// The battery device type.
        /// </param>
        /// <returns>
        /// The filter function.
        /// </returns>
        protected static Func<Device, bool> DeviceFilterFromType(BatteryDeviceType batteryDeviceType)
        {
            switch (batteryDeviceType)
            {
                case BatteryDeviceType.Switch:
                    return device => device.IsSwitch;
                case BatteryDeviceType.Sensor:
                    // A sensor is any battery-powered device without a literal output that has an
                    // occupancy sensor or a photocell.
                    return device =>
                    {
                        // Note: Only sensors need a [time to wake up in] notification right now.
                        // Note: Sensing APIs like Conference Room, Daylight Harvesting & Occupancy.
                        //       Any combination thereof, or any other combination that includes a 
                        //       sensing API are considered sensors.
                        return !device.HasLiteralOutput && !device.IsLinePowered
                               && (device.HasOccupancySensor || device.HasPhotocell);
                    };
                default:
                    // Any other battery device type throws, so each new type needs its own filter
                    // here.
                    throw new NotImplementedException($"Missing device scan response filter for: {batteryDeviceType}");
            }
        }

        /// <summary>
        /// Performs work on the specified battery device type after any battery device of that type has awoken.
        /// </summary>
        /// <param name="batteryDeviceType">
        /// The battery device type.
        /// </param>
        /// <param name="devices">
        /// The <see cref="IEnumerable{Device}"/> devices.
        /// </param>
        /// <param name="doWork">
        /// The task to execute on each of the battery devices.
        /// </param>
        /// <param name="onError">
        /// The handler to call when failure occurs.
        /// </param>
        /// <returns>
        /// Return a task.
        /// </returns>
        protected async Task<bool> ForEachBatteryDeviceIn(
            BatteryDeviceType batteryDeviceType,
            IEnumerable<Device> devices,
            Func<Device, RedboxBleClient, Task<bool>> doWork,
            Func<Device, bool, Task> onError = null)
        {
            // immediately return true because there are no devices to do any work on
            if (!devices.Any())
            {
                // An empty input counts as success, and no group master is contacted.
                return true;
            }

            // extract the target devices
            var deviceFilter = DeviceFilterFromType(batteryDeviceType);
            // targetDevices is lazy, so the filter runs again on every Any, All, Min and foreach
            // below.
            var targetDevices = devices.Where(deviceFilter);


            // immediately succeed because there are no target devices of the specified type
            if (!targetDevices.Any())
            {
                return true;
            }

            // all devices must belong to the *same* group
            var groupKey = targetDevices.First().GroupCloudId;
            // Only one group master is used for maintenance mode and waking, so every target has
            // to share one group.
            if (!targetDevices.All(device => device.GroupCloudId == groupKey))
            {
                throw new ArgumentException("All devices must belong to the same group.", nameof(targetDevices));
            }

            //  lowest API version among the target devices
            var version =  targetDevices.Min(device => device.nLaApiVersion);

            bool needBeInMaintenance = false;

            // Maintenance mode is needed only for switches when the lowest API version among the
            // targets is below version 2 and at least one of them is commissioned.
            if (batteryDeviceType == BatteryDeviceType.Switch
                && version < AirApiVersion.Version2 && targetDevices.Any(sw => sw.IsSwitch && sw.IsCommissioned))
            {
                needBeInMaintenance = true;
            }

            if (needBeInMaintenance)
            {
                Log.Info($"{DateTime.Now} BaseController: Maintenance mode is needed.");

                // put the commissioned devices in maintenance mode through the group master
                await this.OnGroupMasterOf(
                   groupKey,
                   async client =>
                   {
                       foreach (var device in targetDevices)
                       {
                           // the device must be commissioned
                           if (device.IsCommissioned)
                           {
                               Log.Info($"{DateTime.Now} Start: Send Maintenance Mode");
                               await client.EnterMaintenanceMode(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
                               Log.Info($"{DateTime.Now} End: Send Maintenance Mode");
                           }
                       }
                   },
                   taskCanceled =>
                   {
                       if (onError != null)
                       {
                           // The failure handler is called with a null device because the failure
                           // is for the whole group. Its returned task is not awaited, and the
                           // method goes on to the wake step anyway.
                           onError(null, taskCanceled);
                       }
                       Log.Error($"{DateTime.Now} An error occurred while sending Maintenance Mode");
                       return TaskTools.NoOp();
                   }
               ).ConfigureAwait(false);
            }
            else
            {
                Log.Info($"{DateTime.Now} Maintenance mode not needed.");
            }

            // The group id is looked up from the models, so the group of the first target must be
            // known there.
            var groupId = this.Models.Groups.ById(groupKey).GroupId;
            return await this.ForEachBatteryDeviceInPostWake(
                groupId,
                batteryDeviceType,
                targetDevices,
                doWork,
                onError).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a unique identifier route for the battery device of the specified type.
        /// </summary>
        /// <param name="batteryDeviceType">
        /// The battery device type.
        /// </param>
        /// <param name="singleWakeUp">
        /// <value>true</value> if only waking up a single device; otherwise, <value>false</value> meaning waking
        /// up all devices of this type in a group.
        /// </param>
        /// <returns>
        /// The route type.
        /// </returns>
        protected static string DeviceWakeUpRouteFromType(BatteryDeviceType batteryDeviceType, bool singleWakeUp = false)
        {
            var routeType = string.Empty;

            switch (batteryDeviceType)
            {
                case BatteryDeviceType.Switch:
                    routeType = "switch:needGroupWakeUp";
                    break;
                case BatteryDeviceType.Sensor:
                    routeType = "sensor:needGroupWakeUp";
                    break;
                default:
                    throw new NotImplementedException($"Missing device wake up route filter for: {batteryDeviceType}");
            }

            if (singleWakeUp)
            {
                // For example, "switch:needGroupWakeUp" becomes "switch:needSingleWakeUp".
                routeType = routeType.Replace("needGroup", "needSingle");
            }

            return routeType;
        }
    }
}
