/*
 * Discovers line-powered devices over a Bluetooth LE client, reads their metadata and settings,
 * and reports a result for each device. DiscoverLinePoweredDevices walks the device list and calls
 * the delegate-taking DiscoverGroupDeviceAsync, which hands the device and its resolved id to a
 * caller-supplied delegate; the two reader methods further down match that delegate's signature.
 * After that call the loop checks edge-device connectivity and live status, stores the device when
 * its metadata is valid, and sends a "groups:deviceDiscovery" response. Each reader asks for a
 * payloads CRC packet first and reads every payload directly when none arrives. The *Mismatch
 * helpers compare stored payloads against such a CRC packet, log the outcome, and count missing
 * data as a mismatch.
 */
namespace ZalviRen.Redbox.Application.Controllers
{
    #region Using Directives

    using ZalviRen.BluetoothLE.Zone.Comm;
    using ZalviRen.nLight.Ids;
    using ZalviRen.nLight.SensorNet.Comm;
    using ZalviRen.nLight.SensorNet.Packets;
    using ZalviRen.nLight.SensorNet.Packets.Metadata;
    using ZalviRen.nLight.SensorNet.Packets.Redbox;
    using ZalviRen.nLight.SensorNet.Packets.Settings;
    using ZalviRen.nLight.SensorNet.Status;
    using ZalviRen.nLight.SensorNet.TriggerEffect;
    using ZalviRen.Redbox.Application.Controllers.Common;
    using ZalviRen.Utils.Logging;
    using ZalviRen.Redbox.Application.Models.ApplicationTypes;
    using ZalviRen.Redbox.Application.Models.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion Using Directives

    public abstract partial class BaseController : CommonBaseController
    {
        #region Private/protected methods

        /// <summary>
        /// Handles devices one at a time in list order and returns true only when no device raised
        /// any ErrorReasons flag, so an empty list returns true. Exceptions other than
        /// NoPacketResponseReceivedException and the inner KeyNotFoundException are not caught
        /// here. They leave the loop, and devices after the failing one get no report.
        /// </summary>
        private async Task<bool> DiscoverLinePoweredDevices(
            RedboxBleClient client, 
            List<Device> devices, 
            Func<RedboxBleClient, Device, DeviceId, Task<Device>> discoverGroupDeviceTasks,
            Action<string, bool> discoverGroupDeviceNotifyAction = null,
            CancellationToken token = default(CancellationToken)
          )
        {
            // Collects the flags of every device so the return value covers the whole batch.
            ErrorReasons allFlags = ErrorReasons.None;

            foreach (var device in devices)
            {
                // Starts empty for each device and is ORed into allFlags only after that device's
                // report has been sent.
                ErrorReasons flags = ErrorReasons.None;
                // Every remote call for this device uses this address-derived id, never the
                // BLE-connected id.
                DeviceId deviceId = device.NetworkAddress.ToDeviceId();

                var curCloudId = device.CloudId;

                // The order of the Add calls below is the order of the entries in the device's
                // report.
                List<KeyValuePair<string, string>> additionalInfo = new List<KeyValuePair<string, string>>();

                try
                {
                    // A default token can never be cancelled, so the check is skipped for it.
                    // Cancellation is checked once per device before any traffic, and the
                    // resulting OperationCanceledException is not caught, so it ends the whole
                    // loop.
                    if (token != default(CancellationToken))
                    {
                        token.ThrowIfCancellationRequested();
                    }

                    // An uncommissioned device is flagged but is still discovered and reported.
                    if (!device.IsCommissioned)
                    {
                        flags |= ErrorReasons.NotCommissioned;
                        Log.Error("Device: " + curCloudId + ", is not commissioned.");
                    }
                    
                    // Passing false selects the network-address id. If the delegate throws
                    // NoPacketResponseReceivedException, every step below is skipped and control
                    // goes to the cannot-contact handler.
                    Device discoveredDevice = await DiscoverGroupDeviceAsync(client, device, discoverGroupDeviceTasks, false).ConfigureAwait(false);

                    // This block catches only a KeyNotFoundException from the group or edge-device
                    // lookup. It flags Unexpected, and discovery of the device then continues.
                    try
                    {
                        var group = Models.Groups.ById(device.GroupCloudId);
                        // Connectivity is tested only on cross-gateway-capable firmware in a
                        // networked group. Other devices get neither a pass entry nor a failure
                        // flag.
                        if ((int)device.nLaApiVersion >= (int)nLight.Versions.nLaApiVersion.API_NLA_CROSS_GATEWAY_SUPPORT && group.IsNetworked)
                        {
                            var ed = Models.EdgeDevices.ById(group.EdgeDeviceKey);
                            bool pingSuccessful = false;

                            // When both the device and its edge device support the repeater, a
                            // network ping decides the result. Otherwise a remote ping to the edge
                            // device's address, using the configured RSSI thresholds, decides it.
                            if (device.SupportsNLaRepeater && ed.SupportsNLaRepeater)
                            {
                                try
                                {
                                    var pingReq = await client.NetworkPing(deviceId).ConfigureAwait(false);
                                    // A null response, or one without a connected adapter, leaves
                                    // pingSuccessful false; an exception thrown here also counts
                                    // as a failure.
                                    pingSuccessful = pingReq?.AdapterConnected ?? false;
                                }
                                catch (Exception)
                                {
                                    // intentionally empty.
                                }
                            }
                            else
                            {
                                // Exceptions here are not caught locally; an unanswered packet
                                // falls through to the outer cannot-contact handler.
                                var res = await client.RemotePing(deviceId, ed.NetworkAddress, Models.RssiThreshold.AllowedFailures, Models.RssiThreshold.PingRequirements).ConfigureAwait(false);
                                pingSuccessful = res.PingTestPassed;
                            }

                            if (pingSuccessful)
                            {
                                additionalInfo.Add(new KeyValuePair<string, string>("Edge Device Connectivity", "Pass"));
                            }
                            else
                            {
                                // A failed ping adds only a flag, so the report carries no
                                // connectivity entry.
                                flags |= ErrorReasons.CannotContactEdgeDevice;
                            }
                        }
                    }
                    catch (KeyNotFoundException exception)
                    {
                        AppAnalytics.TrackException(exception, "Unknown device", new Dictionary<string, string>() { { "deviceId", device.GroupCloudId } });
                        flags |= ErrorReasons.Unexpected;
                        Log.Error("Device: " + curCloudId + ", Key Not Found");
                    }

                    // The common entries come from the device the delegate returned, while the
                    // checks above read the input device.
                    additionalInfo.AddRange(BuildCommonDeviceAdditionalInfos(discoveredDevice));

                    // Status is read once, and only when at least one of the three checks below
                    // applies. All of them share that read.
                    if (device.HasDownstreamDevice || device.HasExtSensor || device.IsSystemInput || device.HasPcdTrim || device.HasPcd277Trim)
                    {
                        var status = await client.ReadDeviceStatusAsync(deviceId).ConfigureAwait(false);

                        if(device.HasDownstreamDevice || device.HasExtSensor)
                        {
                            // The downstream-device flag takes precedence when choosing the
                            // identifier. The label below, however, is chosen by the
                            // external-sensor flag.
                            var statusVal = device.HasDownstreamDevice ? StatusIdentifier.VertexOnline : StatusIdentifier.ExternalSensorOnline;
                            StatusValue vertexOnlineStatus = status.FirstOrDefault(s => s.Identifier == statusVal);
                            // A missing status entry counts as offline.
                            bool vertexOnline = vertexOnlineStatus != null && vertexOnlineStatus.GetValueBool();

                            string vertexStatus = vertexOnline ? "Online" : "Offline";
                            // An offline state raises VertexOffline only when there is no external
                            // sensor. A meter that is offline is reported but not flagged.
                            if(!vertexOnline && !device.HasExtSensor)
                            {
                                flags |= ErrorReasons.VertexOffline;
                            }

                            string statusString = (device.HasExtSensor ? "Meter" : "Vertex") + " Status";

                            additionalInfo.Add(new KeyValuePair<string, string>(statusString, vertexStatus));
                        }

                        if (device.IsSystemInput)
                        {
                            // Adds one entry per pole in ascending key order, e.g. "Contact 1"
                            // then "Contact 2".
                            var contactStates = StatusValueHelper.GetInputStateByPole(status);
                            foreach (var state in contactStates.OrderBy(kvp => kvp.Key))
                            {
                                additionalInfo.Add(new KeyValuePair<string, string>($"Contact {state.Key}", state.Value ? "Closed" : "Open"));
                            }
                        }

                        if (device.HasPcdTrim || device.HasPcd277Trim)
                        {
                            (int target, float actual) = StatusValueHelper.GetPcdVoltages(status);
                            // Written as actual over target; for example, actual 119.5 and target
                            // 120 gives "119.5/120".
                            additionalInfo.Add(new KeyValuePair<string, string>($"Actual/Target VAC", $"{actual}/{target}"));
                        }
                    }

                    // This update now has thresholds associated with the 
                    // fimware/device capabilities retrieval a valid state
                    // must be achieved before calling this.
                    if (!discoveredDevice.CapabilitiesPayload.IsMalformed && discoveredDevice.ManufactureBlockPayload.IsValid())
                    {
                        await Models.Devices.UpdateAsync(discoveredDevice, false).ConfigureAwait(false);
                    }
                    else
                    {
                        // The device is not saved when its capabilities are malformed or its
                        // manufacture block is invalid; only this flag records the problem.
                        flags |= ErrorReasons.MalformedMetadata;
                        Log.Error("Device: " + curCloudId + ", Packet Malformed");
                    }

                    // This check runs after the save above, so firmware older than the alpha API
                    // can still have been stored.
                    if ((int)discoveredDevice.nLaApiVersion < (int)nLight.Versions.nLaApiVersion.API_NLA_ALPHA)
                    {
                        flags |= ErrorReasons.IncompatibleFirmware;
                        Log.Error("Device: " + curCloudId + ", has incompatible firmware");
                    }

                    // The callback receives true whenever no contact failure occurred, even if
                    // flags were raised.
                    if (discoverGroupDeviceNotifyAction != null)
                    {
                        discoverGroupDeviceNotifyAction(curCloudId, true);
                    }
                }
                catch (NoPacketResponseReceivedException exception)
                {
                    // Reached when any packet in this device's discovery goes unanswered. Entries
                    // already gathered stay in additionalInfo and are sent with the report.
                    AppAnalytics.TrackException(exception, "Cannot contact device", new Dictionary<string, string>() { { "deviceId", device.CloudId } });
                    flags |= ErrorReasons.CannotContactDevice;
                    Log.ErrorException("Cannot contact device: " + curCloudId, exception);

                    if (discoverGroupDeviceNotifyAction != null)
                    {
                        discoverGroupDeviceNotifyAction(curCloudId, false);
                    }
                }
                
                // Every device that gets past the handlers above receives a report, whether it
                // succeeded or failed.
                var discoveryInfo = new DeviceDiscoveryInfo(curCloudId);
                // The flags sent with each device report carry only the faults raised for that
                // device.
                discoveryInfo.Flags = flags;
                discoveryInfo.Info = additionalInfo;
                Respond("groups:deviceDiscovery", discoveryInfo);
                allFlags |= flags;
            }

            // For example, one uncommissioned device among otherwise clean ones makes the result
            // false.
            return allFlags == ErrorReasons.None;
        }

        /// <summary>
        /// Builds the entries shared by every discovered device. Model name, MAC ID, RF channel and
        /// the constant "Networkable" entry are always present; two more appear for engineering
        /// users.
        /// </summary>
        private List<KeyValuePair<string, string>> BuildCommonDeviceAdditionalInfos(Device device)
        {
            List<KeyValuePair<string, string>> additionalInfo = new List<KeyValuePair<string, string>>();

            additionalInfo.Add(new KeyValuePair<string, string>("Model Name", device.ModelName));
            try
            {
                FormatFirmwareVersions(device.FirmwareVersionPayload.GetValues(true), additionalInfo, 3);
            }
            catch
            {
                // If reading or formatting the firmware versions throws, a fixed placeholder entry
                // is added instead.
                additionalInfo.Add(new KeyValuePair<string, string>("Firmware Versions", "A-0.0.0 B-0.0.0"));
            }
            additionalInfo.Add(new KeyValuePair<string, string>("MAC ID", device.MacId));
            additionalInfo.Add(new KeyValuePair<string, string>("RF Channel", device.RFChannel.ToString()));
            // A constant entry, not read from the device.
            additionalInfo.Add(new KeyValuePair<string, string>("Networkable", "Yes"));

            // The network address and the numeric API version are shown only to users with
            // engineering-tool access.
            if (Models.UserInfo.HasAccessToEngineeringTools())
            {
                additionalInfo.Add(new KeyValuePair<string, string>("Network Address", device.NetworkAddress.ToString()));
                additionalInfo.Add(new KeyValuePair<string, string>("nLa API Version", ((int)device.nLaApiVersion).ToString()));
            }

            return additionalInfo;
        }

        /// <summary>
        /// Uses the BLE-connected id when isBleConnectedDevice is true, and otherwise the id
        /// derived from the network address. It then awaits the delegate and returns the device the
        /// delegate produced.
        /// </summary>
        protected async Task<Device> DiscoverGroupDeviceAsync(RedboxBleClient client, Device device,
          Func<RedboxBleClient, Device, DeviceId, Task<Device>> discoverGroupDeviceTasks, bool isBleConnectedDevice = false)
        {
            DeviceId id;
            if (isBleConnectedDevice)
            {
                id = DeviceId.RedboxConnectedId;
            }
            else
            {
                id = device.NetworkAddress.ToDeviceId();
            }
            // Gather more info from the actual device.
            return await discoverGroupDeviceTasks(client, device, id).ConfigureAwait(false);
        }

        /// <summary>
        /// Logs "Match" or "Mismatch" by joining a prefix with "atch". It returns the inverse, so
        /// callers get true on a mismatch.
        /// </summary>
        private bool DeviceSettingMismatch(string type, bool matches)
        {
            Log.Info("CRC/" + type + ": " + (matches ? "M" : "Mism") + "atch");

            return !matches;
        }

        /// <summary>
        /// Each helper counts a missing local payload or a null CRC packet as a mismatch, so every
        /// helper returns true when crcPayload is null.
        /// </summary>
        protected bool DeviceCapabilitiesMismatch(Device device, PayloadsCrcPayload crcPayload)
        {
            return DeviceSettingMismatch("Capabilities", (device.CapabilitiesPayload != null) && (crcPayload?.CapabilitiesCrcMatches(device.CapabilitiesPayload) ?? false));
        }

        protected bool DeviceDefaultSettingsMismatch(Device device, PayloadsCrcPayload crcPayload)
        {
            return DeviceSettingMismatch("DefaultSettings", (device.DefaultSettingsPayload != null) && (crcPayload?.DefaultSettingsCrcMatches(device.DefaultSettingsPayload) ?? false));
        }

        protected bool DeviceMasterSettingsMismatch(Device device, PayloadsCrcPayload crcPayload)
        {
            return DeviceSettingMismatch("MasterSettings", (device.MasterSettingsPayload != null) && (crcPayload?.MasterSettingsCrcMatches(device.MasterSettingsPayload) ?? false));
        }

        protected bool DeviceAirLocalSettingsMismatch(Device device, PayloadsCrcPayload crcPayload)
        {
            // The stored local air settings are checked with the CRC packet's air-global
            // comparison.
            return DeviceSettingMismatch("AirLocalSettings", (device.AirLocalSettings != null) && (crcPayload?.AirGlobalSettingsCrcMatches(device.AirLocalSettings) ?? false));
        }

        protected bool DeviceAirScenesMismatch(Device device, PayloadsCrcPayload crcPayload)
        {
            return DeviceSettingMismatch("AirScenes", (device.PresetSceneTokens != null) && (crcPayload?.AirScenesCrcMatches(device.PresetSceneTokens) ?? false));
        }

        /// <summary>
        /// Takes the token list directly, so tokens not yet stored on a device can be checked.
        /// </summary>
        protected bool DeviceAirScenesMismatch(List<PresetSceneToken> presetSceneTokens, PayloadsCrcPayload crcPayload)
        {
            return DeviceSettingMismatch("AirScenes", (presetSceneTokens != null) && (crcPayload?.AirScenesCrcMatches(presetSceneTokens) ?? false));
        }

        protected bool DeviceFirmwareVersionMismatch(Device device, PayloadsCrcPayload crcPayload)
        {
            return DeviceSettingMismatch("FirmwareVersion", (device.FirmwareVersionPayload != null) && (crcPayload?.FirmwareVersionCrcMatches(device.FirmwareVersionPayload) ?? false));
        }

        protected bool DeviceTriggerEffectMismatch(Device device, PayloadsCrcPayload crcPayload)
        {
            // The stored associations are rebuilt into a table before comparison; the overload
            // below accepts a table that already exists.
            return DeviceSettingMismatch("TriggerEffect", (device.TriggerEffectAssociationCollection != null) && (crcPayload?.TriggerEffectCrcMatches(TriggerEffectTable.FromValues(device.TriggerEffectAssociationCollection)) ?? false));
        }

        protected bool DeviceTriggerEffectMismatch(TriggerEffectTable triggerEffectTable, PayloadsCrcPayload crcPayload)
        {
            return DeviceSettingMismatch("TriggerEffect", (triggerEffectTable != null) && (crcPayload?.TriggerEffectCrcMatches(triggerEffectTable) ?? false));
        }


        /// <summary>
        /// Reads metadata and settings over the client, writes them onto the given device and
        /// returns the same instance. Its signature matches the discovery delegate.
        /// </summary>
        protected async Task<Device> DiscoverGroupDeviceAsync(RedboxBleClient client, Device device, DeviceId deviceId)
        {
            // Read the model name and date code payload.
            device.ModelNameAndDateCodePayload = await client.ReadModelNameAndDateCodeAsync(deviceId).ConfigureAwait(false);

            // The manufacture block is only read from the directly connected device.
            if (deviceId == DeviceId.RedboxConnectedId)
            {
                device.ManufactureBlockPayload = await client.ReadManufactureBlock(deviceId).ConfigureAwait(false);
            }

            // Null here means no CRC packet. An unanswered CRC request is swallowed and leads to
            // the full reads, while other exceptions propagate.
            PayloadsCrcPayload crcPayload = null;
            try
            {
                crcPayload = await client.GetPayloadsCRC(deviceId).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException) { }


            // Without a CRC packet every payload is read directly; with one, the work passes to
            // DiscoverSettingsUsingPayloadsCrc.
            if (crcPayload == null)
            {
                device.CapabilitiesPayload = await client.ReadCapabilitiesAsync(deviceId).ConfigureAwait(false);

                device.FirmwareVersionPayload = await client.GetFirmwareVersion(deviceId).ConfigureAwait(false);

                device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(deviceId).ConfigureAwait(false);
                // Master settings are read only when the default settings' format key declares
                // them; otherwise MasterSettingsPayload keeps its earlier value.
                if (device.DefaultSettingsPayload.SettingFormatKey.HasMasterSettings)
                {
                    device.MasterSettingsPayload = await client.ReadMasterSettingsAsync(deviceId).ConfigureAwait(false);
                }

                if ((int)device.nLaApiVersion >= (int)nLight.Versions.nLaApiVersion.API_NLA_ALPHA)
                {
                    if (device.TriggerEffectCapacity > 0)
                    {
                        TriggerEffectTable triggerEffectTable = await client.ReadCompleteTriggerEffect(deviceId).ConfigureAwait(false);
                        // The table is expanded to the multiplied capacity, not to
                        // TriggerEffectCapacity.
                        device.TriggerEffectAssociationCollection = triggerEffectTable.GetValues(device.MultipliedTriggerEffectCapacity, null);
                    }

                    if (device.HasCapability(ZalviRen.nLight.SensorNet.Capabilities.CapabilityType.LocalAirSettings) || device.HasCapability(ZalviRen.nLight.SensorNet.Capabilities.CapabilityType.LocalAirSettingsV2))
                    {
                        device.AirLocalSettings = new List<WideBitmaskChannelPayload>();
                        // Poles are numbered from 1 on the wire, so a two-pole device reads poles
                        // 1 and 2 into list indexes 0 and 1. A new list replaces any earlier one.
                        for (int i = 0; i < device.PoleCount; i++)
                        {
                            device.AirLocalSettings.Add(await client.ReadAirLocalSettingsAsync(deviceId, i + 1).ConfigureAwait(false));
                        }
                    }
                }

                if ((int)device.nLaApiVersion >= (int)nLight.Versions.nLaApiVersion.API_NLA_CROSS_GATEWAY_SUPPORT && device.SupportsScenePhase1)
                {
                    try
                    {
                        device.PresetSceneTokens = await client.ReadPresetSceneTokens(deviceId).ConfigureAwait(false);
                    }
                    catch (System.DataMisalignedException exception)
                    {
                        AppAnalytics.TrackException(exception, "Bad preset scene token", null);
                        Log.Error(exception.ToString());
                    }
                }      

                // The online state is stored only when the device also has a downstream device,
                // and a missing entry stores false.
                if (device.HasExtSensor)
                {
                    var status = await client.ReadDeviceStatusAsync(deviceId).ConfigureAwait(false);
                    if(device.HasDownstreamDevice)
                    {
                        StatusValue vertexOnlineStatus = status.FirstOrDefault(s => s.Identifier == StatusIdentifier.ExternalSensorOnline);
                        bool vertexOnline = vertexOnlineStatus != null && vertexOnlineStatus.GetValueBool();

                        device.IsExternalSensorOnline = vertexOnline;
                    }
                }
            }
            else
            {
                await DiscoverSettingsUsingPayloadsCrc(client, device, deviceId, crcPayload).ConfigureAwait(false);
            }

            // The user label and firmware product number are read on both the CRC path and the
            // full-read path, for firmware at or above the alpha API.
            if ((int)device.nLaApiVersion >= (int)ZalviRen.nLight.Versions.nLaApiVersion.API_NLA_ALPHA)
            {
                var userLabelAndFirmwareNumber = await client.ReadUserLabelAndFirmwareNumberAsync(deviceId).ConfigureAwait(false);
                device.Label = userLabelAndFirmwareNumber.GetUserLabel();
                device.FirmwareProductNumber = userLabelAndFirmwareNumber.GetFirmwareMetadata();
            }

            if ((int)device.nLaApiVersion >= (int)nLight.Versions.nLaApiVersion.API_NLA_CROSS_GATEWAY_SUPPORT)
            {
                // A line-powered device that is not networked has its address set back to
                // NetworkAddress.Default on the device itself.
                if (device.IsLinePowered && !device.IsNetworked)
                {
                    await client.SetnEcydAddressAsync(deviceId, NetworkAddress.Default).ConfigureAwait(false);
                }

                var rfSettings = await client.ReadRfSettingsAsync(deviceId).ConfigureAwait(false);
                device.RFChannel = (int)rfSettings.Channel;

                var mac = await client.ReadBleMacAddress(deviceId).ConfigureAwait(false);
                // Keeps the characters from index 8 onward; a string shorter than eight characters
                // makes Substring throw ArgumentOutOfRangeException.
                device.MacId = mac.Substring(8);
            }

            return device;
        }

        /// <summary>
        /// Follows the same CRC-or-full-read flow as the reader above, but reads the label first on
        /// every firmware version. It skips the model name, manufacture block, firmware version,
        /// external-sensor status, RF channel and MAC reads.
        /// </summary>
        protected async Task<Device> DiscoverGroupDeviceConfigurationAsync(RedboxBleClient client, Device device, DeviceId deviceId)
        {
            var userLabelAndFirmwareNumber = await client.ReadUserLabelAndFirmwareNumberAsync(deviceId).ConfigureAwait(false);
            device.Label = userLabelAndFirmwareNumber.GetUserLabel();
            device.FirmwareProductNumber = userLabelAndFirmwareNumber.GetFirmwareMetadata();

            PayloadsCrcPayload crcPayload = null;
            try
            {
                crcPayload = await client.GetPayloadsCRC(deviceId).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException) { }

            if (crcPayload == null)
            {
                device.CapabilitiesPayload = await client.ReadCapabilitiesAsync(deviceId).ConfigureAwait(false);

                device.DefaultSettingsPayload = await client.ReadDefaultSettingsAsync(deviceId).ConfigureAwait(false);
                if (device.DefaultSettingsPayload.SettingFormatKey.HasMasterSettings)
                {
                    device.MasterSettingsPayload = await client.ReadMasterSettingsAsync(deviceId).ConfigureAwait(false);
                }

                if ((int)device.nLaApiVersion >= (int)nLight.Versions.nLaApiVersion.API_NLA_ALPHA)
                {
                    if (device.TriggerEffectCapacity > 0)
                    {
                        TriggerEffectTable triggerEffectTable = await client.ReadCompleteTriggerEffect(deviceId).ConfigureAwait(false);
                        device.TriggerEffectAssociationCollection = triggerEffectTable.GetValues(device.MultipliedTriggerEffectCapacity, null);
                    }

                    if (device.HasCapability(ZalviRen.nLight.SensorNet.Capabilities.CapabilityType.LocalAirSettings) || device.HasCapability(ZalviRen.nLight.SensorNet.Capabilities.CapabilityType.LocalAirSettingsV2))
                    {
                        device.AirLocalSettings = new List<WideBitmaskChannelPayload>();
                        for (int i = 0; i < device.PoleCount; i++)
                        {
                            device.AirLocalSettings.Add(await client.ReadAirLocalSettingsAsync(deviceId, i + 1).ConfigureAwait(false));
                        }
                    }
                }

                if ((int)device.nLaApiVersion >= (int)nLight.Versions.nLaApiVersion.API_NLA_CROSS_GATEWAY_SUPPORT && device.SupportsScenePhase1)
                {
                    try
                    {
                        device.PresetSceneTokens = await client.ReadPresetSceneTokens(deviceId).ConfigureAwait(false);
                    }
                    catch (System.DataMisalignedException exception)
                    {
                        AppAnalytics.TrackException(exception, "Bad preset scene token", null);
                        Log.Error(exception.ToString());
                    }
                }
            }
            else
            {
                await DiscoverSettingsUsingPayloadsCrc(client, device, deviceId, crcPayload).ConfigureAwait(false);
            }

            return device;
        }
        #endregion Private/protected methods
    }
}
