// Stand-in for an nConfig (nIO-BT) access point with the devices of its zone, not the device. It advertises the
// nIO-BT manufacturer data (format 1) and a local name, and offers the nIO-BT GATT service (NlightBleLink's ids): a
// SensorNet request written to the request characteristic (in chunks) is reassembled, its acceptance is notified on
// the status characteristic in BtStatus's layout (status values, then the request's subject in byte 19), and the
// answer of the access point or of the device it is addressed to is notified on the response characteristic in
// 20-byte chunks. Until the PIN code is authenticated, only the PIN code request is accepted; with no PIN code set
// any code is. The access point reports its devices' metadata in passes: a status read after a finished pass starts
// the next one, as does a new connection or a metadata reset. Hosts (a BLE stack's peripheral side) hand it the
// connection, the writes, and the notifications back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Bits;

namespace NConfigAccessPoint
{
    public class AccessPoint
    {
        /// <summary>
        /// The Bluetooth address of the stand-in; the programs know the access point by the id they derive from
        /// it, 00000000-0000-0000-0000-000000130000.
        /// </summary>
        public const string Address = "00:00:00:00:00:13";

        public static readonly Guid Id = new Guid("00000000-0000-0000-0000-000000130000");

        private const int ChunkLength = 20;
        private const int StatusLength = 20;

        private readonly object _lock = new object();
        private readonly Device _unit;
        private List<IList<byte>> _requestChunks;
        private SensorNetStreamReader _requestReader;
        private Task _work = Task.CompletedTask;
        private Action<Guid, byte[]> _notify;
        private bool _authenticated;
        private string _pinCode = string.Empty;
        private int _metadataRead;

        public AccessPoint(string serialId, string name, params Device[] devices)
        {
            _unit = new Device(serialId, "Stand-in access point", name, "F0001238A", 0);
            Name = name;
            Devices = devices;
        }

        /// <summary>
        /// The stand-in access point of these examples and tests: a dimming fixture, an occupancy and daylight
        /// sensor with two relays, a four-button scene selector and a graphic wall pod (with its wall pod file:
        /// four secure wall pods).
        /// </summary>
        public static AccessPoint WithDevices()
        {
            return new AccessPoint("00130001", "Stand-in zone",
                new Device("00130011", "Stand-in fixture", "Fixture", "F0001624A", SettingFormatKeys.EPS60,
                    new CapabilityValue(CapabilityType.TrackingPoleCount, 1), new CapabilityValue(CapabilityType.TrackerPollCount, 1),
                    new CapabilityValue(CapabilityType.OutProductSwitchedRelay), new CapabilityValue(CapabilityType.OutDimming),
                    new CapabilityValue(CapabilityType.SupportsCurtsy)),
                new Device("00130012", "Stand-in sensor", "Sensor", "F0000212A", SettingFormatKeys.NCMR2PPhotocell,
                    new CapabilityValue(CapabilityType.TrackingPoleCount, 2), new CapabilityValue(CapabilityType.BroadcastPoleCount, 2),
                    new CapabilityValue(CapabilityType.TrackerPollCount, 2), new CapabilityValue(CapabilityType.BroadcastPollLimit, 2),
                    new CapabilityValue(CapabilityType.OutProductSwitchedRelay), new CapabilityValue(CapabilityType.OccupancyEngine),
                    new CapabilityValue(CapabilityType.PhotoEyeModule)),
                new Device("00130013", "Stand-in scene pod", "Scene pod", "F0000901A", SettingFormatKeys.StandardSceneSelector,
                    new CapabilityValue(CapabilityType.BroadcastPoleCount, 4), new CapabilityValue(CapabilityType.BroadcastPollLimit, 4),
                    new CapabilityValue(CapabilityType.EnableFeedback), new CapabilityValue(CapabilityType.ButtonCount, 4)),
                new Device("00130014", "Stand-in graphic pod", "Graphic pod", "F0000701Z-015", SettingFormatKeys.GraphicWallPod,
                    new CapabilityValue(CapabilityType.BroadcastPoleCount, 4), new CapabilityValue(CapabilityType.BroadcastPollLimit, 4),
                    new CapabilityValue(CapabilityType.EnableFeedback), new CapabilityValue(CapabilityType.GraphicWallpodModeReceiver))
                    .WithFactoryFile("virtdev.bin", new GfxWallPodFile(1, Enumerable.Range(0, 4)
                        .Select(pole => GfxWallPodLine.FromValues(false, 1, pole, GfxWallPodType.Secure, (pole + 1).ToString())).ToList()).GetBytes()));
        }

        public DeviceId SerialId
        {
            get { return _unit.Id; }
        }

        /// <summary>
        /// The complete local name it advertises.
        /// </summary>
        public string Name { get; }

        public IReadOnlyList<Device> Devices { get; }

        public string PinCode
        {
            get { lock (_lock) { return _pinCode; } }
        }

        /// <summary>
        /// The manufacturer data it advertises: format 1, the serial number, the device count, the seconds since
        /// a switch was last exerted, the room status flags (big-endian) and the 16-bit UUID 0x195C.
        /// </summary>
        public byte[] ManufacturerData
        {
            get
            {
                var data = new byte[11];
                data[0] = (byte)ScanResponseFormat.OnRamp;
                SerialId.ToBytes().CopyTo(data, 1);
                data[5] = (byte)Devices.Count;
                data[6] = 0;
                BitHelper.BigEndian.GetBytes((short)(PinCode.Length > 0 ? AccessPointFlags.PinIsSet : AccessPointFlags.None)).CopyTo(data, 7);
                data[9] = 0x19;
                data[10] = 0x5C;
                return data;
            }
        }

        /// <summary>
        /// A central has connected; <paramref name="notify"/> takes a characteristic's notified value.
        /// </summary>
        public void Connect(Action<Guid, byte[]> notify)
        {
            Post(() =>
            {
                _notify = notify;
                _authenticated = false;
                _metadataRead = 0;
                _requestChunks = null;
            });
        }

        /// <summary>
        /// The central wrote a characteristic: requests are answered in the order they came; keep-alives need no
        /// answer.
        /// </summary>
        public void Write(Guid characteristic, byte[] value)
        {
            if (characteristic == NlightBleLink.RequestCharacteristicId)
            {
                Post(() => ReceiveChunk(value));
            }
        }

        public void Disconnect()
        {
            Post(() => _notify = null);
        }

        private void Post(Action work)
        {
            lock (_lock)
            {
                _work = _work.ContinueWith(_ => work(), TaskScheduler.Default);
            }
        }

        private void ReceiveChunk(byte[] chunk)
        {
            if (_requestChunks == null)
            {
                _requestChunks = new List<IList<byte>>();
                _requestReader = new SensorNetStreamReader(new SegmentStream(_requestChunks));
            }
            _requestChunks.Add(chunk);
            if (_requestReader.ConsumeToValidPacket())
            {
                _requestChunks = null;
                Receive(_requestReader.ReadPacket());
            }
        }

        private void Receive(SensorNetPacket request)
        {
            var device = request.DestinationID == SerialId ? _unit : Devices.FirstOrDefault(d => d.Id == request.DestinationID);
            var accepted = device != null && (_authenticated || request.Subject == SensorNetSubject.AuthenticatePinCode);
            Notify(NlightBleLink.StatusCharacteristicId, GetBtStatus(request.Subject, accepted));
            if (!accepted)
            {
                return;
            }

            var answer = device == _unit ? Answer(request) : device.Answer(request);
            var bytes = answer.GetBytes();
            for (var i = 0; i < bytes.Length; i += ChunkLength)
            {
                Notify(NlightBleLink.ResponseCharacteristicId, bytes.Skip(i).Take(ChunkLength).ToArray());
            }
        }

        private void Notify(Guid characteristic, byte[] value)
        {
            _notify?.Invoke(characteristic, value);
        }

        /// <summary>
        /// The access point's own requests; the others go to its unit (its label, for one).
        /// </summary>
        private SensorNetPacket Answer(SensorNetPacket request)
        {
            var payload = request.Payload.GetBytes();
            switch (request.Subject)
            {
                case SensorNetSubject.AuthenticatePinCode:
                    var pinCode = Encoding.UTF8.GetString(payload).TrimEnd('\0');
                    _authenticated = PinCode.Length == 0 || pinCode == PinCode;
                    return _authenticated ? _unit.Ack(request) : _unit.Nack(request);
                case SensorNetSubject.WritePinCode:
                    lock (_lock)
                    {
                        _pinCode = Encoding.UTF8.GetString(payload).TrimEnd('\0');
                    }
                    return _unit.Ack(request);
                case SensorNetSubject.ResetMetaData:
                    _metadataRead = 0;
                    return _unit.Ack(request);
                case SensorNetSubject.ReadStatus:
                case SensorNetSubject.ReadIntrazoneStatus:
                    var pending = _metadataRead < Devices.Count;
                    var status = Device.StatusPayload(
                        Device.Record(StatusIdentifier.Bridge, (StatusType.MetadataPending, pending ? 1 : 0)),
                        Device.Record(StatusIdentifier.DeviceCount, (StatusType.DeviceCount, Devices.Count)));
                    if (!pending)
                    {
                        _metadataRead = 0;
                    }
                    return _unit.Reply(request, request.Subject, status);
                case SensorNetSubject.GetMetaData:
                    if (_metadataRead >= Devices.Count)
                    {
                        return _unit.Nack(request);
                    }
                    var port = (byte)((_metadataRead + 1) & 0x0F);
                    return _unit.Reply(request, request.Subject, Devices[_metadataRead].Id.ToBytes(), SerialId.ToBytes(), new[] { port });
                case SensorNetSubject.Ack:
                    // The central acknowledges the metadata it read with the device's id.
                    if (payload.Length >= 5 && payload[0] == (byte)SensorNetSubject.GetMetaData && _metadataRead < Devices.Count
                        && new DeviceId(payload.Skip(1).Take(4).ToArray()) == Devices[_metadataRead].Id)
                    {
                        _metadataRead++;
                    }
                    return _unit.Ack(request);
                default:
                    return _unit.Answer(request);
            }
        }

        /// <summary>
        /// The status characteristic: the Bluetooth status record (a central connected and whether it is
        /// authenticated, the self test passed, the last packet acknowledged or refused), padding that ends the
        /// records, and the subject of the last packet in byte 19.
        /// </summary>
        private byte[] GetBtStatus(SensorNetSubject lastSubject, bool accepted)
        {
            var values = Device.StatusPayload(Device.Record(StatusIdentifier.BTStatus,
                (StatusType.BLEMasterConnected, 1), (StatusType.SelfTestOK, 1),
                (StatusType.BLEMasterAuthenticated, _authenticated ? 1 : 0), (StatusType.LastPacketStatus, accepted ? 1 : 2)));
            var status = Enumerable.Repeat((byte)0xFF, StatusLength).ToArray();
            values.CopyTo(status, 0);
            status[StatusLength - 1] = (byte)lastSubject;
            return status;
        }
    }
}
