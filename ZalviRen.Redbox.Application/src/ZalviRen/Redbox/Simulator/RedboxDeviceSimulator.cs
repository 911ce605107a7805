using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.nLight.SensorNet.Packets.Repeater;
using ZalviRen.nLight.SensorNet.Packets.IndoorPositioning;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.nLight.SensorNet.KeyValueHealth;
using ZalviRen.Utils.Bits;
using ZalviRen.Redbox.Application;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.XModem;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;

namespace ZalviRen.Redbox.Simulator
{
    /// <summary>
    /// A simulated nLight AIR device on the network of a simulated access point. It answers the
    /// SensorNet and Redbox requests the app sends from the state of the mocked Device it was made
    /// from, and keeps what the app writes: label, settings, RF settings and group table.
    /// Requests it has no rule for get the base's plain acknowledgement.
    /// </summary>
    public class RedboxDeviceSimulator : RedboxDeviceSimulatorBase
    {
        #region Events
        public delegate void OnAssociatedAccessPointUpdateEventHandler(RedboxDeviceSimulator device);
        public delegate void OnDeviceWakeEventHandler(DeviceId deviceId);

        /// <summary>
        /// Raised when the address, group, channel or group master role changes, so the access
        /// point that advertises this device rebuilds its scan response.
        /// </summary>
        public event OnAssociatedAccessPointUpdateEventHandler AssociatedAccessPointUpdated = (device) => { };

        /// <summary>
        /// Raised for each battery device of the group table when the app wakes low-power devices
        /// through this device.
        /// </summary>
        public event OnDeviceWakeEventHandler DeviceAwoken = (deviceId) => { };

        /// <summary>
        /// Raised when the app asks this device to clone its group table to the group.
        /// </summary>
        public event EventHandler<GroupCloneEventArgs> GroupCloned = (sender, e) => { };
        #endregion

        #region Constants
        /// <summary>
        /// Signal strength, in dBm, that every simulated link reports in both directions.
        /// </summary>
        private const byte SimulatedRssi = unchecked((byte)-45);

        /// <summary>
        /// Signal strength, in dBm, of a channel on which nothing transmits.
        /// </summary>
        private const byte NoiseFloor = unchecked((byte)-95);

        /// <summary>
        /// Daylight, in foot-candles, that a photocell measures under its fixtures' full output.
        /// </summary>
        private const int FullOutputFootCandles = 50;

        /// <summary>
        /// Largest part of the trigger-effect table one read returns.
        /// </summary>
        private const int TriggerEffectChunkSize = 32;

        /// <summary>
        /// Ids an edge device sends in one page of its network table.
        /// </summary>
        private const int NetworkTablePageSize = 8;

        /// <summary>
        /// Samples a simulated channel scan takes.
        /// </summary>
        private const ushort ScanSampleCount = 100;

        /// <summary>
        /// Largest request size the simulated device reports for GetMtuSize.
        /// </summary>
        private const ushort SimulatedMtuSize = 244;

        /// <summary>
        /// Format version byte that starts a status reply.
        /// </summary>
        private const byte StatusFormatVersion = 1;

        /// <summary>
        /// Format version byte that starts a health segment.
        /// </summary>
        private const byte HealthFormatVersion = 2;

        /// <summary>
        /// The value GetOption reports when networking is allowed.
        /// </summary>
        private const byte NetworkingEnabled = 1;
        #endregion

        #region Fields
        private readonly Device _device;
        private string _label;
        private SettingsPayload _defaultSettings;
        private SettingsPayload _masterSettings;
        private SettingsPayload _activeSettings;
        private List<WideBitmaskChannelPayload> _airLocalSettings;
        private RfChannel _rfChannel;
        private PanId _panId = new PanId("0000");
        private sbyte _txPower;
        private NetworkAddress _coordinatorAlias = NetworkAddress.Default;
        private NetworkAddress _ecyAddress = NetworkAddress.Default;
        private List<byte[]> _groupTableDeviceRows = new List<byte[]>();
        private readonly DateTime _poweredOn = DateTime.UtcNow;
        private readonly List<byte> _triggerEffects = new List<byte>();
        private readonly Dictionary<byte, byte[]> _presetSceneTokens = new Dictionary<byte, byte[]>();
        private bool _isRepeater;
        private readonly SortedDictionary<GroupId, SortedSet<NetworkAddress>> _networkTable = new SortedDictionary<GroupId, SortedSet<NetworkAddress>>();
        private LegacyGroupTableHeader _legacyHeader;
        private List<GroupTableDeviceRow> _legacyRowsWritten = new List<GroupTableDeviceRow>();
        private readonly Dictionary<NetworkAddress, byte[]> _legacyTrackingChannels = new Dictionary<NetworkAddress, byte[]>();
        #endregion

        #region Construction
        /// <summary>
        /// An empty group id is the group of a device that belongs to no group.
        /// </summary>
        public RedboxDeviceSimulator(Device device, string groupId)
        {
            _device = device;
            _label = device.Label;
            _defaultSettings = device.DefaultSettingsPayload;
            _masterSettings = device.MasterSettingsPayload;
            _activeSettings = device.ActiveSettingsPayload ?? device.DefaultSettingsPayload;
            _airLocalSettings = device.AirLocalSettings?.ToList() ?? new List<WideBitmaskChannelPayload>();
            _rfChannel = Enum.IsDefined(typeof(RfChannel), (byte)device.RFChannel) ? (RfChannel)device.RFChannel : RfChannel.Channel1;

            Address = device.NetworkAddress ?? NetworkAddress.RedboxDefaultId;
            GroupId = new GroupId(string.IsNullOrEmpty(groupId) ? "0000" : groupId);
            IsGroupMaster = device.IsGroupMaster;

            if (device.IsCommissioned && Address != NetworkAddress.RedboxDefaultId)
            {
                _groupTableDeviceRows = BuildGroupTableOfMockedGroup();
                IsGroupMaster = IsGroupMaster || IsFirstDeviceOfGroupTable();
            }

            AddResponseRules();
        }
        #endregion

        #region Properties
        public string CloudId => _device.CloudId;

        public NetworkAddress Address { get; private set; }

        public GroupId GroupId { get; private set; }

        public CapabilitiesPayload Capabilities => _device.CapabilitiesPayload;

        /// <summary>
        /// A device is commissioned once it holds a group table that lists it, as the program's
        /// commissioning step writes; an edge device once it has an address.
        /// </summary>
        public bool IsCommissioned => Address != NetworkAddress.RedboxDefaultId && (IsEdgeDevice || GroupTableDevices().Any(r => r.NetworkAddress == Address));

        public bool IsGroupMaster { get; private set; }

        public RfChannel Channel => _rfChannel;

        /// <summary>
        /// The edge devices (air gateways) are the devices that sense motion, as the
        /// SimulatorManager tells them apart.
        /// </summary>
        public bool IsEdgeDevice => Capabilities?.HasValue(CapabilityType.SensedMotion) == true;

        /// <summary>
        /// The edge device this device reports to, set by the app (SetnEcydAddress).
        /// </summary>
        public NetworkAddress EdgeDeviceAddress => _ecyAddress;

        /// <summary>
        /// The simulated devices in radio range of this one; the SimulatorManager sets it.
        /// </summary>
        public Func<IEnumerable<RedboxDeviceSimulator>> DevicesInRange { get; set; } = Enumerable.Empty<RedboxDeviceSimulator>;

        /// <summary>
        /// The group table as the device stores it: 4-byte rows, header first and terminal row
        /// last. Set by the access point when another device of the group clones its table here.
        /// </summary>
        public List<byte[]> GroupTableDeviceRows
        {
            get { return _groupTableDeviceRows; }
            set
            {
                var wasCommissioned = IsCommissioned;
                _groupTableDeviceRows = value ?? new List<byte[]>();
                UpdateGroupMasterFromGroupTable(wasCommissioned);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// The device as the app models it, with the address, label, role and settings it has now.
        /// </summary>
        public Device ToDevice()
        {
            return new Device
            {
                CloudId = _device.CloudId,
                SiteCloudId = _device.SiteCloudId,
                GroupCloudId = _device.GroupCloudId,
                ProductType = _device.ProductType,
                Capabilities = _device.Capabilities,
                ScanResponseFlags = _device.ScanResponseFlags,
                IsGroupMaster = IsGroupMaster,
                NetworkAddress = Address,
                IsCommissioned = IsCommissioned,
                RFChannel = (int)_rfChannel,
                Label = _label,
                MacId = _device.MacId,
                ModelNameAndDateCodePayload = _device.ModelNameAndDateCodePayload,
                ManufactureBlockPayload = _device.ManufactureBlockPayload,
                FirmwareVersionPayload = _device.FirmwareVersionPayload,
                FirmwareProductNumber = _device.FirmwareProductNumber,
                CapabilitiesPayload = _device.CapabilitiesPayload,
                DefaultSettingsPayload = _defaultSettings,
                MasterSettingsPayload = _masterSettings,
                ActiveSettingsPayload = _activeSettings,
                AirLocalSettings = _airLocalSettings.ToList()
            };
        }

        private void AddResponseRules()
        {
            // SensorNet reads are answered under the request's own subject with the data alone;
            // the client takes any non-ACK reply from the addressed device as the response.
            AddSensorNetRule(SensorNetSubject.ReadModelNameAndDateCode, p => Respond(p, _device.ModelNameAndDateCodePayload?.GetBytes()));
            AddSensorNetRule(SensorNetSubject.ReadUserLabelAndFirmwareNumber, p => Respond(p, ReadUserLabelAndFirmwareNumber()));
            AddSensorNetRule(SensorNetSubject.BlockRead, p => Respond(p, Capabilities == null ? null : new byte[] { 0 }.Concat(Capabilities.GetBytes()).ToArray()));
            AddSensorNetRule(SensorNetSubject.ReadDefaultSettings, p => Respond(p, _defaultSettings?.GetBytes()));
            AddSensorNetRule(SensorNetSubject.ReadActiveSettings, p => Respond(p, _activeSettings?.GetBytes()));
            AddSensorNetRule(SensorNetSubject.ReadMasterSettings, p => Respond(p, _masterSettings?.GetBytes()));
            AddSensorNetRule(SensorNetSubject.ReadAirLocalSettings, ReadAirLocalSettings);
            AddSensorNetRule(SensorNetSubject.FirmwareVersion, p => Respond(p, _device.FirmwareVersionPayload?.GetBytes()));
            AddSensorNetRule(SensorNetSubject.ReadDeviceVersion, p => Respond(p, _device.FirmwareVersionPayload?.GetBytes()));
            // The status reply holds only the System block, all zero: nothing pending, no errors.
            AddSensorNetRule(SensorNetSubject.ReadStatus, p => Respond(p, new byte[] { StatusFormatVersion, (byte)StatusIdentifier.System }
                .Concat(new byte[StatusHelper.GetDataLength(StatusIdentifier.System)]).ToArray()));
            // The extended ping is answered with status 0 from the first hop, with no daughters.
            AddSensorNetRule(SensorNetSubject.PingExtended, p => ResponseHelper.AckWithPayload(p, new byte[] { 0, 1, 0, (byte)NetworkPingFlags() }));

            AddSensorNetRule(SensorNetSubject.ReadVersionsAndHealthMessages, ReadHealthSegment);

            AddSensorNetRule(SensorNetSubject.RestoreFactoryDefaults, RestoreFactoryDefaults);
            AddSensorNetRule(SensorNetSubject.WriteLabel, WriteLabel);
            AddSensorNetRule(SensorNetSubject.WriteDefaultSettings, p => WriteSettings(p, ref _defaultSettings, DataFieldNamespace.DefaultSettings));
            AddSensorNetRule(SensorNetSubject.WriteSettingsApplyNow, p => WriteSettings(p, ref _defaultSettings, DataFieldNamespace.DefaultSettings));
            AddSensorNetRule(SensorNetSubject.WriteMasterSettings, p => WriteSettings(p, ref _masterSettings, DataFieldNamespace.MasterSettings));
            AddSensorNetRule(SensorNetSubject.WriteActiveSettings, WriteActiveSettings);
            AddSensorNetRule(SensorNetSubject.WriteNLightAirLocalSettings, WriteAirLocalSettings);

            // Redbox replies are ACKs that echo the Redbox subject and the extended subject before
            // the data.
            AddRedboxRule(RedboxSubject.ReadManufacturingBlock, p => AckWith(p, _device.ManufactureBlockPayload?.GetBytes().Skip(2).ToArray()));
            // No CRC block is kept, so the app reads every section in full.
            AddRedboxRule(RedboxSubject.GetPayloadsCrc, ResponseHelper.Nack);
            AddRedboxRule(RedboxSubject.GetMtuSize, p => ResponseHelper.AckWithPayload(p, new byte[] { (byte)(SimulatedMtuSize >> 8), (byte)(SimulatedMtuSize & 0xFF) }));
            AddRedboxRule(RedboxSubject.GetOption, p => ResponseHelper.AckWithPayload(p, new byte[] { NetworkingEnabled }));
            AddRedboxRule(RedboxSubject.ReadBleMacAddress, p => ResponseHelper.AckWithPayload(p, BleMacAddress()));
            AddRedboxRule(RedboxSubject.Ping, p => ResponseHelper.AckWithPayload(p, new byte[] { SimulatedRssi, SimulatedRssi }));
            AddRedboxRule(RedboxSubject.RemotePing, RemotePing);
            AddRedboxRule(RedboxSubject.GetSetting, p => ResponseHelper.AckWithPayload(p, RfSettingsPayload.FromValues(Address, _rfChannel, _panId, GroupId, _txPower).GetBytes()));
            AddRedboxRule(RedboxSubject.SetSetting, WriteRfSettings);
            AddRedboxRule(RedboxSubject.GetAdvRf, p => ResponseHelper.AckWithPayload(p, AdvancedRfSettingsPayload.FromValues(Address, _rfChannel, _panId, GroupId, _txPower, _coordinatorAlias, _ecyAddress).GetBytes()));
            AddRedboxRule(RedboxSubject.SetAdvRf, WriteRfSettings);
            AddRedboxRule(RedboxSubject.RequestChannelScanResults, p => ResponseHelper.AckWithPayload(p, ChannelScanResults()));
            AddRedboxRule(RedboxSubject.SetRfChannel, SetRfChannel);
            AddRedboxRule(RedboxSubject.ChannelDiscovery, p => ResponseHelper.AckWithPayload(p, new byte[] { (byte)_rfChannel }));
            AddRedboxRule(RedboxSubject.ClearTable, ClearGroupTable);
            AddRedboxRule(RedboxSubject.WriteGroupTableChunk, WriteGroupTableChunk);
            AddRedboxRule(RedboxSubject.ReadGroupTableChunk, ReadGroupTableChunk);
            AddRedboxRule(RedboxSubject.ReadRow, ReadLegacyGroupTableRow);
            AddRedboxRule(RedboxSubject.WriteRow, WriteLegacyGroupTableRow);
            AddRedboxRule(RedboxSubject.CheckIntegrity, CheckGroupTableIntegrity);
            AddRedboxRule(RedboxSubject.CloneGroupTable, CloneGroupTable);
            AddRedboxRule(RedboxSubject.RequestCloneStatus, RequestCloneStatus);
            AddRedboxRule(RedboxSubject.WakeupLowPowerDevices, WakeupLowPowerDevices);
            AddRedboxRule(RedboxSubject.InitiateFileUpload, InitiateFileUpload);
            AddRedboxRule(RedboxSubject.DeployFile, DeployFile);
            AddRedboxRule(RedboxSubject.SetnEcydAddress, SetEdgeDeviceAddress);
            AddTriggerEffectRule(TriggerEffectSubject.ClearAllChunks, p => { _triggerEffects.Clear(); return ResponseHelper.Ack(p); });
            AddTriggerEffectRule(TriggerEffectSubject.WriteChunk, WriteTriggerEffectChunk);
            AddTriggerEffectRule(TriggerEffectSubject.ReadChunk, ReadTriggerEffectChunk);
            AddTriggerEffectRule(TriggerEffectSubject.ReadCountAndCrc, p => ResponseHelper.AckWithPayload(p, TriggerEffectChunkInfo.FromValues(((ushort)_triggerEffects.Count).UInt16ToBytes(),
                _triggerEffects.ToArray().CalcCrcCcitt(BitHelper.InitialCrcValue.CRC_SEED_0xFFFF)).GetBytes()));
            AddTriggerEffectRule(TriggerEffectSubject.WritePresetSceneToken, WritePresetSceneToken);
            AddTriggerEffectRule(TriggerEffectSubject.ReadPresetSceneToken, p => ResponseHelper.AckWithPayload(p, PresetSceneTokenReply(p.Payload[1])));
            AddRepeaterRule(RepeaterSubject.ClairitySetRepeater, SetRepeater);
            AddIndoorPositioningRule(IndoorPositioningSubject.SetIpsMode, ResponseHelper.Ack);
            AddIndoorPositioningRule(IndoorPositioningSubject.SetVlcCode, ResponseHelper.Ack);
            AddRepeaterRule(RepeaterSubject.ClairityUnsetRepeater, p => { _isRepeater = false; return ResponseHelper.Ack(p); });

            // An edge device keeps the table of networked devices.
            AddAirEcyRule(AirEcySubject.SetSiteId, ResponseHelper.Ack);
            AddAirEcyRule(AirEcySubject.SetGroupLabel, ResponseHelper.Ack);
            AddRedboxRule(RedboxSubject.DirectNetworkAddDelete, AddOrDropNetworkedDevice);
            AddRedboxRule(RedboxSubject.ReadNetworkGroupIds, ReadNetworkGroupIds);
            AddRedboxRule(RedboxSubject.ReadNetworkDeviceAddresses, ReadNetworkDeviceAddresses);
            AddRedboxRule(RedboxSubject.NetworkGroupDelete, p => { _networkTable.Remove(new GroupId(p.Payload.GetBytes().Skip(1).Take(2).ToArray())); return ResponseHelper.Ack(p); });
            AddAirEcyRule(AirEcySubject.GroupDecommission, DecommissionNetworkedGroup);
            AddRedboxRule(RedboxSubject.RequestnEcydScanResults, EdgeDeviceDiscovery);
        }

        private void AddSensorNetRule(SensorNetSubject subject, Func<SensorNetPacket, byte[]> response)
        {
            _responseRules.AddRule(new ResponseRule(p => p.Subject == subject, response));
        }

        private void AddRedboxRule(RedboxSubject subject, Func<SensorNetPacket, byte[]> response)
        {
            AddExtendedRule(SensorNetSubject.RedboxPackets, (byte)subject, response);
        }

        /// <summary>
        /// Only a device with the indoor positioning capability takes the positioning commands.
        /// </summary>
        private void AddIndoorPositioningRule(IndoorPositioningSubject subject, Func<SensorNetPacket, byte[]> response)
        {
            AddExtendedRule(SensorNetSubject.IndoorPositioningCommand, (byte)subject, response, () => Capabilities?.HasValue(CapabilityType.IpsClusters) == true);
        }

        private void AddTriggerEffectRule(TriggerEffectSubject subject, Func<SensorNetPacket, byte[]> response)
        {
            AddExtendedRule(SensorNetSubject.TriggerEffectCommand, (byte)subject, response);
        }

        private void AddRepeaterRule(RepeaterSubject subject, Func<SensorNetPacket, byte[]> response)
        {
            AddExtendedRule(SensorNetSubject.nEcydRepeaterCommand, (byte)subject, response);
        }

        /// <summary>
        /// Only an edge device answers the air gateway commands.
        /// </summary>
        private void AddAirEcyRule(AirEcySubject subject, Func<SensorNetPacket, byte[]> response)
        {
            AddExtendedRule(SensorNetSubject.AirEcy, (byte)subject, response, () => IsEdgeDevice);
        }

        /// <summary>
        /// A rule for the requests whose subject carries the extended subject as its first payload
        /// byte, when the device takes them.
        /// </summary>
        private void AddExtendedRule(SensorNetSubject subject, byte extendedSubject, Func<SensorNetPacket, byte[]> response, Func<bool> takes = null)
        {
            _responseRules.AddRule(new ResponseRule(p => p.Subject == subject && p.Payload.Length > 0 && p.Payload[0] == extendedSubject && (takes == null || takes()), response));
        }

        /// <summary>
        /// Data the device does not hold is refused with a NACK.
        /// </summary>
        private static byte[] Respond(SensorNetPacket request, byte[] data)
        {
            return data == null ? ResponseHelper.Nack(request) : ResponseHelper.Response(request, request.Subject, data);
        }

        private static byte[] AckWith(SensorNetPacket request, byte[] data)
        {
            return data == null ? ResponseHelper.Nack(request) : ResponseHelper.AckWithPayload(request, data);
        }

        private byte[] ReadUserLabelAndFirmwareNumber()
        {
            if (_device.FirmwareProductNumber == null)
            {
                return null;
            }
            return UserLabelAndFirmwareNumberPayload.FromValues(_label ?? string.Empty, _device.FirmwareProductNumber).GetBytes();
        }

        /// <summary>
        /// The request names the 0-based pole; the reply echoes it ahead of that pole's settings.
        /// </summary>
        private byte[] ReadAirLocalSettings(SensorNetPacket request)
        {
            var pole = request.Payload.Length > 0 ? request.Payload[0] : (byte)0;
            var settings = _airLocalSettings.FirstOrDefault(s => s.PoleNumber == pole + 1);
            return Respond(request, settings == null ? null : new[] { pole }.Concat(settings.GetBytes()).ToArray());
        }

        /// <summary>
        /// The request names a health segment; the reply echoes its index, then the format version
        /// and the segment entry, whose high nibble is the index of the last segment (the app asks
        /// for segments up to that one) and whose low nibble is this segment's index.
        /// </summary>
        private byte[] ReadHealthSegment(SensorNetPacket request)
        {
            var index = request.Payload.Length > 0 ? request.Payload[0] : (byte)0;
            var segments = HealthSegments();
            if (index >= segments.Length)
            {
                return ResponseHelper.Nack(request);
            }

            var header = new byte[] { index, HealthFormatVersion, (byte)HealthIdentifier.MultiPacketRequest, (byte)(((segments.Length - 1) << 4) | index) };
            return Respond(request, header.Concat(segments[index]).ToArray());
        }

        /// <summary>
        /// The device's counters: the time it has been on, then its reboots and failed channel
        /// assessments, none on a simulated device.
        /// </summary>
        private byte[][] HealthSegments()
        {
            var onTime = (uint)(DateTime.UtcNow - _poweredOn).TotalSeconds;
            return new[]
            {
                new[] { (byte)HealthIdentifier.FlashaddrOntime }.Concat(onTime.UInt32ToBytes()).ToArray(),
                new[] { (byte)HealthIdentifier.FlashRebootCountAll }.Concat(0u.UInt32ToBytes())
                    .Concat(new[] { (byte)HealthIdentifier.CCAFailureCount }).Concat(0u.UInt32ToBytes()).ToArray()
            };
        }

        /// <summary>
        /// The label, the settings, the trigger effects and the preset scenes return to the
        /// factory's. When the second payload byte asks
        /// for the RF settings too, the device leaves its group: the default address, no group, no
        /// coordinator and an empty group table.
        /// </summary>
        private byte[] RestoreFactoryDefaults(SensorNetPacket request)
        {
            _label = string.Empty;
            _defaultSettings = _device.DefaultSettingsPayload;
            _masterSettings = _device.MasterSettingsPayload;
            _activeSettings = _device.DefaultSettingsPayload;
            _airLocalSettings = _device.AirLocalSettings?.ToList() ?? new List<WideBitmaskChannelPayload>();
            _triggerEffects.Clear();
            _presetSceneTokens.Clear();

            if (request.Payload.Length > 1 && request.Payload[1] == 1)
            {
                Address = NetworkAddress.RedboxDefaultId;
                GroupId = new GroupId("0000");
                _panId = new PanId("0000");
                _coordinatorAlias = NetworkAddress.Default;
                _ecyAddress = NetworkAddress.Default;
                _groupTableDeviceRows = new List<byte[]>();
                IsGroupMaster = false;
                AssociatedAccessPointUpdated(this);
            }
            return ResponseHelper.Ack(request);
        }

        private byte[] WriteLabel(SensorNetPacket request)
        {
            _label = Encoding.UTF8.GetString(request.Payload.GetBytes()).TrimEnd('\0');
            return ResponseHelper.Ack(request);
        }

        private static byte[] WriteSettings(SensorNetPacket request, ref SettingsPayload settings, DataFieldNamespace dataFieldNamespace)
        {
            settings = new SettingsPayload(dataFieldNamespace, request.Payload.GetBytes());
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// An auto set-point command in the active settings runs the calibration at once: the set
        /// point becomes the daylight the sensor measures, which its light output gives, and the
        /// command clears.
        /// </summary>
        private byte[] WriteActiveSettings(SensorNetPacket request)
        {
            WriteSettings(request, ref _activeSettings, DataFieldNamespace.DefaultSettings);
            var values = _activeSettings.GetValues();
            if (!values.Any(v => v.Type == SettingType.AutoSetPointAdjust && v.GetValueInt32() == 1))
            {
                return ResponseHelper.Ack(request);
            }

            var lightOutput = values.FirstOrDefault(v => v.Type == SettingType.LightOutputSens_pct)?.GetValueInt32() ?? 100;
            var measured = Math.Max(1, FullOutputFootCandles * lightOutput / 100);
            var calibrated = values.Select(v => v.Type == SettingType.AutoSetPointAdjust ? new SimpleSettingValue(v.Encoding, v.PoleNumber, 0)
                : v.Type == SettingType.LightSetPoint_fc ? new SimpleSettingValue(v.Encoding, v.PoleNumber, measured) : v).ToList();
            _activeSettings = SettingsPayload.FromValues(_activeSettings.Namespace, _activeSettings.SettingFormatKey, calibrated);
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// A written pole replaces the one with the same pole number.
        /// </summary>
        private byte[] WriteAirLocalSettings(SensorNetPacket request)
        {
            var settings = new WideBitmaskChannelPayload(GlobalPoleFlags.CanTrackAndBroadcast, request.Payload.GetBytes());
            _airLocalSettings.RemoveAll(s => s.PoleNumber == settings.PoleNumber);
            _airLocalSettings.Add(settings);
            return ResponseHelper.Ack(request);
        }

        private NetworkPingPayload.DeviceFlags NetworkPingFlags()
        {
            return (IsGroupMaster ? NetworkPingPayload.DeviceFlags.GmConnected : 0)
                   | (_isRepeater ? NetworkPingPayload.DeviceFlags.IsRepeater : 0)
                   | (_ecyAddress != NetworkAddress.Default ? NetworkPingPayload.DeviceFlags.AdapterConnected : 0);
        }

        /// <summary>
        /// Only a device with the nLight AIR repeater capability becomes a repeater.
        /// </summary>
        private byte[] SetRepeater(SensorNetPacket request)
        {
            if (Capabilities?.HasValue(CapabilityType.PwmRepeater) != true)
            {
                return ResponseHelper.Nack(request);
            }
            _isRepeater = true;
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// Six bytes: the first four bytes of the cloud id, then the two bytes of the MAC id when it
        /// is a 4-digit hex id.
        /// </summary>
        private byte[] BleMacAddress()
        {
            var idBytes = Guid.TryParse(CloudId, out var cloudGuid) ? cloudGuid.ToByteArray() : new byte[16];
            var macId = _device.MacId;
            var tail = !string.IsNullOrEmpty(macId) && macId.Length == 4 && macId.All(Uri.IsHexDigit)
                ? new[] { Convert.ToByte(macId.Substring(0, 2), 16), Convert.ToByte(macId.Substring(2, 2), 16) }
                : idBytes.Skip(4).Take(2).ToArray();
            return idBytes.Take(4).Concat(tail).ToArray();
        }

        /// <summary>
        /// Takes the address, channel, PAN id and group the app writes, and with the advanced
        /// settings the coordinator alias and the edge device's address too.
        /// </summary>
        private byte[] WriteRfSettings(SensorNetPacket request)
        {
            var settings = new AdvancedRfSettingsPayload(request.Payload.GetBytes().Skip(1).ToArray());
            if (settings.Length >= 12)
            {
                _coordinatorAlias = settings.GroupCoordinatorAlias;
                _ecyAddress = settings.EcyAddress;
            }
            var changed = settings.NetworkAddress != Address || settings.GroupId != GroupId || settings.Channel != _rfChannel;

            Address = settings.NetworkAddress;
            GroupId = settings.GroupId;
            _rfChannel = settings.Channel;
            _panId = settings.PanId;
            _txPower = (sbyte)settings.TxPower;

            if (changed)
            {
                AssociatedAccessPointUpdated(this);
            }
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// A scan of the twelve channels: a channel this device hears other simulated devices on
        /// reads at their signal strength, every other channel at the noise floor.
        /// </summary>
        private byte[] ChannelScanResults()
        {
            var busyChannels = SimulatedChannelsInUse();
            var results = new byte[2 + 12];
            results[0] = (byte)(ScanSampleCount >> 8);
            results[1] = (byte)(ScanSampleCount & 0xFF);
            for (var channel = 1; channel <= 12; channel++)
            {
                results[1 + channel] = busyChannels.Contains((RfChannel)channel) ? SimulatedRssi : NoiseFloor;
            }
            return results;
        }

        /// <summary>
        /// This device pings the requested address; it is heard when a device in range has that
        /// address on this device's channel.
        /// </summary>
        private byte[] RemotePing(SensorNetPacket request)
        {
            var target = request.Payload.GetBytes().Skip(1).Take(2).ToArray();
            var heard = DevicesInRange().Any(d => d != this && d.Address == new NetworkAddress(target) && d.Channel == Channel);
            return heard ? ResponseHelper.AckWithPayload(request, target.Concat(new byte[] { SimulatedRssi, SimulatedRssi }).ToArray()) : ResponseHelper.Nack(request);
        }

        /// <summary>
        /// The chunk is a 2-byte address into the trigger-effect table and the bytes to place there.
        /// </summary>
        private byte[] WriteTriggerEffectChunk(SensorNetPacket request)
        {
            var chunk = new TriggerEffectChunk(request.Payload.GetBytes().Skip(1).ToArray());
            var address = (chunk.StartingAddress[0] << 8) | chunk.StartingAddress[1];
            var data = chunk.ChunkData;
            if (_triggerEffects.Count < address + data.Length)
            {
                _triggerEffects.AddRange(new byte[address + data.Length - _triggerEffects.Count]);
            }
            for (var i = 0; i < data.Length; i++)
            {
                _triggerEffects[address + i] = data[i];
            }
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// Replies with the address and up to 32 bytes of the table from there.
        /// </summary>
        private byte[] ReadTriggerEffectChunk(SensorNetPacket request)
        {
            var address = request.Payload.GetBytes().Skip(1).Take(2).ToArray();
            var data = _triggerEffects.Skip((address[0] << 8) | address[1]).Take(TriggerEffectChunkSize).ToArray();
            return ResponseHelper.AckWithPayload(request, TriggerEffectChunk.FromAddressData(address, data).GetBytes());
        }

        /// <summary>
        /// The reply echoes the preset's index.
        /// </summary>
        private byte[] WritePresetSceneToken(SensorNetPacket request)
        {
            var index = request.Payload[1];
            _presetSceneTokens[index] = request.Payload.GetBytes().Skip(2).ToArray();
            return ResponseHelper.AckWithPayload(request, new[] { index });
        }

        /// <summary>
        /// The index then the token; a preset never written holds the factory token: full output,
        /// saving from a wall pod allowed.
        /// </summary>
        private byte[] PresetSceneTokenReply(byte index)
        {
            var token = _presetSceneTokens.TryGetValue(index, out var written) ? written : PresetSceneToken.BasicTokenFromValues(index, PresetSceneToken.SetpointLimit, true).GetBytes();
            return new[] { index }.Concat(token).ToArray();
        }

        private byte[] SetEdgeDeviceAddress(SensorNetPacket request)
        {
            _ecyAddress = new NetworkAddress(request.Payload.GetBytes().Skip(1).Take(2).ToArray());
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// The device in reach on this device's channel that this device's network table holds at
        /// the address, or null.
        /// </summary>
        public RedboxDeviceSimulator NetworkedDevice(NetworkAddress address)
        {
            return DevicesInRange().FirstOrDefault(d => d != this && d.Address == address && d.Channel == Channel
                                                        && _networkTable.TryGetValue(d.GroupId, out var addresses) && addresses.Contains(address));
        }

        private byte[] DecommissionNetworkedGroup(SensorNetPacket request)
        {
            var groupId = new GroupId(request.Payload.GetBytes().Skip(1).Take(2).ToArray());
            _networkTable.Remove(groupId);
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// The payload is the action (0 drop, 1 add), the device's address, its type and its group.
        /// </summary>
        private byte[] AddOrDropNetworkedDevice(SensorNetPacket request)
        {
            var payload = request.Payload.GetBytes().Skip(1).ToArray();
            var address = new NetworkAddress(payload.Skip(1).Take(2).ToArray());
            var groupId = new GroupId(payload.Skip(5).Take(2).ToArray());
            if (payload[0] == 1)
            {
                if (!_networkTable.TryGetValue(groupId, out var addresses))
                {
                    _networkTable[groupId] = addresses = new SortedSet<NetworkAddress>();
                }
                addresses.Add(address);
            }
            else if (!_networkTable.TryGetValue(groupId, out var addresses) || !addresses.Remove(address))
            {
                return ResponseHelper.Nack(request);
            }
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// The networked groups after the given one, a page at a time; the last page ends with the
        /// default group.
        /// </summary>
        private byte[] ReadNetworkGroupIds(SensorNetPacket request)
        {
            var reference = request.Payload.GetBytes().Skip(1).Take(2).ToArray();
            var after = _networkTable.Keys.Where(g => g.CompareTo(new GroupId(reference)) > 0).ToList();
            return ResponseHelper.AckWithPayload(request, reference.Concat(TablePage(after.Select(g => g.ToBytes()).ToList(), GroupId.Default.ToBytes())).ToArray());
        }

        /// <summary>
        /// The networked devices of a group after the given address, a page at a time; the last
        /// page ends with the default address.
        /// </summary>
        private byte[] ReadNetworkDeviceAddresses(SensorNetPacket request)
        {
            var payload = request.Payload.GetBytes().Skip(1).ToArray();
            var reference = new NetworkAddress(payload.Skip(2).Take(2).ToArray());
            var addresses = _networkTable.TryGetValue(new GroupId(payload.Take(2).ToArray()), out var networked) ? networked.Where(a => a.CompareTo(reference) > 0).ToList() : new List<NetworkAddress>();
            return ResponseHelper.AckWithPayload(request, payload.Take(4).Concat(TablePage(addresses.Select(a => a.ToBytes()).ToList(), NetworkAddress.Default.ToBytes())).ToArray());
        }

        private static IEnumerable<byte> TablePage(List<byte[]> ids, byte[] endOfTable)
        {
            var page = ids.Take(NetworkTablePageSize).SelectMany(id => id);
            return ids.Count > NetworkTablePageSize ? page : page.Concat(endOfTable);
        }

        /// <summary>
        /// The edge devices heard on the requested channel: their address, their networked
        /// devices and the signal strength both ways.
        /// </summary>
        private byte[] EdgeDeviceDiscovery(SensorNetPacket request)
        {
            var channel = (RfChannel)request.Payload[1];
            var heard = DevicesInRange().Where(d => d != this && d.IsEdgeDevice && d.IsCommissioned && d.Channel == channel).ToList();
            var records = heard.SelectMany(d => d.Address.ToBytes()
                .Concat(((ushort)d._networkTable.Values.Sum(a => a.Count)).UInt16ToBytes())
                .Concat(new byte[4])
                .Concat(new[] { SimulatedRssi, SimulatedRssi }));
            return ResponseHelper.AckWithPayload(request, new[] { (byte)channel, (byte)heard.Count }.Concat(records).ToArray());
        }

        private HashSet<RfChannel> SimulatedChannelsInUse()
        {
            return new HashSet<RfChannel>(DevicesInRange().Where(d => d != this && d.IsCommissioned).Select(d => d.Channel));
        }

        private byte[] SetRfChannel(SensorNetPacket request)
        {
            if (request.Payload.Length > 1 && (RfChannel)request.Payload[1] != _rfChannel)
            {
                _rfChannel = (RfChannel)request.Payload[1];
                AssociatedAccessPointUpdated(this);
            }
            return ResponseHelper.Ack(request);
        }

        private byte[] ClearGroupTable(SensorNetPacket request)
        {
            GroupTableDeviceRows = new List<byte[]>();
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// The chunk carries a 2-byte offset, a 1-byte length and the data to place at that
        /// offset; the acknowledgement echoes the offset, which the app checks.
        /// </summary>
        private byte[] WriteGroupTableChunk(SensorNetPacket request)
        {
            var payload = request.Payload.GetBytes().Skip(1).ToArray();
            var offset = (payload[0] << 8) | payload[1];
            var data = payload.Skip(GroupTableRequestPayload.HeaderLength).Take(payload[2]).ToArray();

            var table = GroupTableBytes();
            if (table.Count < offset + data.Length)
            {
                table.AddRange(new byte[offset + data.Length - table.Count]);
            }
            for (var i = 0; i < data.Length; i++)
            {
                table[offset + i] = data[i];
            }

            GroupTableDeviceRows = table.Chunk(GroupTable.RowSize).ToList();
            return ResponseHelper.AckWithPayload(request, new[] { payload[0], payload[1] });
        }

        /// <summary>
        /// Replies with the requested offset, the length actually read and that part of the table;
        /// a read past the end returns fewer bytes, which ends the app's read loop.
        /// </summary>
        private byte[] ReadGroupTableChunk(SensorNetPacket request)
        {
            var payload = request.Payload.GetBytes().Skip(1).ToArray();
            var offset = (payload[0] << 8) | payload[1];
            var requestedLength = payload[2];

            var table = GroupTableBytes();
            var data = table.Skip(offset).Take(requestedLength).ToArray();
            var reply = new[] { payload[0], payload[1], (byte)data.Length }.Concat(data).ToArray();
            return ResponseHelper.AckWithPayload(request, reply);
        }

        /// <summary>
        /// ACKs when the given 2-byte CRC is the one in the stored table's terminal row, or the CRC
        /// of the table as the legacy rows present it.
        /// </summary>
        private byte[] CheckGroupTableIntegrity(SensorNetPacket request)
        {
            var crc = request.Payload.GetBytes().Skip(1).ToArray();
            var terminalRow = _groupTableDeviceRows.LastOrDefault();
            var matches = terminalRow != null && GroupTable.IsTerminalRow(terminalRow)
                          && new GroupTableTerminalRow(terminalRow).Crc.SequenceEqual(crc);
            return matches || LegacyGroupTableView().Crc.SequenceEqual(crc) ? ResponseHelper.Ack(request) : ResponseHelper.Nack(request);
        }

        /// <summary>
        /// The stored table in the 21-byte rows of the legacy interface: a header with the
        /// coordinator alias and the group, one row per device with the tracking channels written
        /// for it, and the terminal row with the CRC.
        /// </summary>
        private LegacyGroupTable LegacyGroupTableView()
        {
            var table = new LegacyGroupTable(_legacyHeader?.GroupId ?? GroupId, _legacyHeader?.CoordinatorAlias ?? _coordinatorAlias);
            foreach (var row in GroupTableDevices())
            {
                var channels = _legacyTrackingChannels.TryGetValue(row.NetworkAddress, out var written) ? written : new byte[16];
                table.AddDevice(row.NetworkAddress, channels, row.IsBatteryOperated);
            }
            return table;
        }

        /// <summary>
        /// The request names the row: 0 is the header, then the devices, then the terminal row; a
        /// row past the terminal one is refused.
        /// </summary>
        private byte[] ReadLegacyGroupTableRow(SensorNetPacket request)
        {
            var rowIndex = request.Payload.Length > 1 ? request.Payload[1] : 0;
            var row = LegacyGroupTableView().GetPayloads().ElementAtOrDefault(rowIndex);
            return row == null ? ResponseHelper.Nack(request) : ResponseHelper.AckWithPayload(request, row.GetBytes());
        }

        /// <summary>
        /// The header starts a new table and the terminal row stores it, with its first device as
        /// the group coordinator.
        /// </summary>
        private byte[] WriteLegacyGroupTableRow(SensorNetPacket request)
        {
            var row = new SimpleBinaryChunk(request.Payload.GetBytes().Skip(1).ToArray());
            if (row.Length != 21)
            {
                return ResponseHelper.Nack(request);
            }

            if (row[0] == 0)
            {
                _legacyHeader = new LegacyGroupTableHeader(row);
                _legacyRowsWritten = new List<GroupTableDeviceRow>();
            }
            else if (LegacyGroupTable.IsTerminalRow(row))
            {
                GroupTableDeviceRows = new GroupTable(_legacyRowsWritten).GetPayloads().Select(r => r.GetBytes()).ToList();
            }
            else
            {
                var deviceRow = new LegacyGroupTableDeviceRow(row);
                _legacyTrackingChannels[deviceRow.NetworkAddress] = deviceRow.Channels;
                _legacyRowsWritten.Add(GroupTableDeviceRow.FromValues(deviceRow.NetworkAddress, deviceRow.IsBatteryPowered));
            }
            return ResponseHelper.Ack(request);
        }

        private byte[] CloneGroupTable(SensorNetPacket request)
        {
            if (_groupTableDeviceRows.Count == 0)
            {
                return ResponseHelper.Nack(request);
            }
            GroupCloned(this, new GroupCloneEventArgs(_groupTableDeviceRows, GroupId.ToString()));
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// A clone finishes at once, so the status is never in progress; every other device row of
        /// the table counts as cloned.
        /// </summary>
        private byte[] RequestCloneStatus(SensorNetPacket request)
        {
            var clonedCount = Math.Max(GroupTableDevices().Count() - 1, 0);
            return ResponseHelper.AckWithPayload(request, new byte[] { 0, (byte)clonedCount, 0 });
        }

        private byte[] WakeupLowPowerDevices(SensorNetPacket request)
        {
            foreach (var row in GroupTableDevices().Where(r => r.IsBatteryOperated))
            {
                DeviceAwoken(row.NetworkAddress.ToDeviceId());
            }
            return ResponseHelper.Ack(request);
        }

        private List<byte> GroupTableBytes()
        {
            return _groupTableDeviceRows.SelectMany(r => r).ToList();
        }

        /// <summary>
        /// The device rows of the stored table: every full row between the header and the terminal
        /// row.
        /// </summary>
        private IEnumerable<GroupTableDeviceRow> GroupTableDevices()
        {
            return _groupTableDeviceRows
                .Skip(1)
                .Where(r => r.Length == GroupTable.RowSize && !GroupTable.IsTerminalRow(r))
                .Select(r => new GroupTableDeviceRow(r));
        }

        /// <summary>
        /// The group coordinator is the first device row of the table.
        /// </summary>
        private bool IsFirstDeviceOfGroupTable()
        {
            var first = GroupTableDevices().FirstOrDefault();
            return first != null && first.NetworkAddress == Address;
        }

        private void UpdateGroupMasterFromGroupTable(bool wasCommissioned)
        {
            var isGroupMaster = IsFirstDeviceOfGroupTable();
            if (isGroupMaster != IsGroupMaster || wasCommissioned != IsCommissioned)
            {
                IsGroupMaster = isGroupMaster;
                AssociatedAccessPointUpdated(this);
            }
        }

        /// <summary>
        /// A commissioned mocked device starts with the table of its mocked group: its commissioned
        /// devices, with the group's coordinator first when it is one of them.
        /// </summary>
        private List<byte[]> BuildGroupTableOfMockedGroup()
        {
            var mocks = Configuration.Mocks;
            var members = (mocks.FakeDevices ?? new List<Device>())
                .Where(d => d.GroupCloudId == _device.GroupCloudId && d.IsCommissioned
                            && d.NetworkAddress != null && d.NetworkAddress != NetworkAddress.RedboxDefaultId)
                .ToList();
            if (members.Count == 0)
            {
                return new List<byte[]>();
            }

            var table = new GroupTable(members.Select(d => GroupTableDeviceRow.FromValues(d.NetworkAddress, !d.IsLinePowered)).ToList());
            var group = mocks.FakeGroups?.FirstOrDefault(g => g.CloudId == _device.GroupCloudId);
            var coordinator = members.FirstOrDefault(d => d.NetworkAddress == group?.CoordinatorAlias)
                              ?? members.FirstOrDefault(d => d.IsLinePowered);
            if (coordinator != null)
            {
                table.SetGroupCoordinator(coordinator.NetworkAddress);
            }

            return table.GetPayloads().Select(row => row.GetBytes()).ToList();
        }
        #endregion

        #region Firmware transfer
        private List<byte> _receivedFile;
        private XModemDefragmenter _fileChunks;
        private byte _lastBlockNumber;
        private byte[] _fileTransferRequest;
        private RedboxStatus _deployStatus;

        /// <summary>
        /// True from InitiateFileUpload until the XMODEM transfer ends; the access point hands
        /// the written chunks of that time to <see cref="ReceiveFileChunk"/>.
        /// </summary>
        public bool IsReceivingFile => _fileChunks != null;

        /// <summary>
        /// The device acknowledges the command and starts its XMODEM receiver, which then asks for
        /// CRC blocks ('C', see <see cref="TakeFileTransferRequest"/>).
        /// </summary>
        private byte[] InitiateFileUpload(SensorNetPacket request)
        {
            _receivedFile = new List<byte>();
            _fileChunks = new XModemDefragmenter();
            _lastBlockNumber = 0;
            _fileTransferRequest = new XModemPacket(XModemPacketType.Request).Encode();
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// The receiver's request for the first block, once, after the reply to InitiateFileUpload.
        /// </summary>
        public byte[] TakeFileTransferRequest()
        {
            var request = _fileTransferRequest;
            _fileTransferRequest = null;
            return request;
        }

        /// <summary>
        /// Takes one written chunk of the transfer. Once a packet is whole it is answered: a block
        /// with the next number is kept and ACKed (a repeated one only ACKed), a damaged one NAKed,
        /// the end of the transmission ACKed and a cancel ends the transfer. Null until then.
        /// </summary>
        public byte[] ReceiveFileChunk(byte[] chunk)
        {
            try
            {
                _fileChunks.Consume(chunk);
            }
            catch (ArgumentException)
            {
                _fileChunks = new XModemDefragmenter();
                return new XModemPacket(XModemPacketType.NAK).Encode();
            }
            if (!_fileChunks.IsFinished)
            {
                return null;
            }

            var packet = _fileChunks.Packet;
            _fileChunks = new XModemDefragmenter();
            switch (packet.Type)
            {
                case XModemPacketType.StartOfHeader:
                    if (packet.BlockNumber == (byte)(_lastBlockNumber + 1))
                    {
                        _receivedFile.AddRange(packet.Data);
                        _lastBlockNumber = packet.BlockNumber;
                    }
                    break;
                case XModemPacketType.EndOfTransmission:
                    _fileChunks = null;
                    break;
                case XModemPacketType.CAN:
                    _fileChunks = null;
                    _receivedFile = null;
                    return null;
            }
            return new XModemPacket(XModemPacketType.ACK).Encode();
        }

        /// <summary>
        /// The device installs the received image. A group deploy passes it on to the devices in
        /// reach whose group ends in the tag: those that run this device's firmware product check
        /// in and install it, the others check in negatively, and the device reports the
        /// check-ins with the deploy pending (see <see cref="TakeDeployStatus"/>).
        /// </summary>
        private byte[] DeployFile(SensorNetPacket request)
        {
            if (_receivedFile == null || IsReceivingFile)
            {
                return ResponseHelper.Nack(request);
            }
            var image = new VersionValuePayload(_receivedFile.ToArray());
            _receivedFile = null;
            Install(image);

            var deploy = new RedboxDeployFilePayload(request.Payload.GetBytes().Skip(1).ToArray());
            if (deploy.FirmwareDeploymentType == RedboxFirmwareDeploymentType.GroupMightyGecko || deploy.FirmwareDeploymentType == RedboxFirmwareDeploymentType.GroupBluetooth)
            {
                var group = DevicesInRange().Where(d => d != this && d.IsCommissioned && d.Channel == Channel && d.GroupId.ToBytes()[1] == deploy.Tag).ToList();
                var product = _device.FirmwareProductNumber?.AppCodeNumber.Branch.ToString();
                var takers = group.Where(d => d._device.FirmwareProductNumber?.AppCodeNumber.Branch.ToString() == product).ToList();
                takers.ForEach(d => d.Install(image));
                _deployStatus = new RedboxStatus(true, request.GetChecksum(), (byte)group.Count, (byte)takers.Count, (byte)(group.Count - takers.Count), RedboxFirmwareStatusState.NormalDeployPending);
            }
            return ResponseHelper.Ack(request);
        }

        /// <summary>
        /// Each version in the image's header (a version value payload) replaces the device's own
        /// version of that kind, and the device advertises the completed update.
        /// </summary>
        private void Install(VersionValuePayload image)
        {
            var versions = new Dictionary<VersionType, NumericVersion>(_device.FirmwareVersionPayload?.GetValues() ?? new Dictionary<VersionType, NumericVersion>());
            foreach (var version in image.GetValues())
            {
                versions[version.Key] = version.Value;
            }
            _device.FirmwareVersionPayload = VersionValuePayload.FromValues(versions, false);
            _device.ScanResponseFlags |= RedboxDeviceFlags.OtaCompletedSuccessful;
            AssociatedAccessPointUpdated(this);
        }

        /// <summary>
        /// The status that reports a group deploy's check-ins, once, after the reply to DeployFile.
        /// </summary>
        public RedboxStatus TakeDeployStatus()
        {
            var status = _deployStatus;
            _deployStatus = null;
            return status;
        }
        #endregion
    }
}
