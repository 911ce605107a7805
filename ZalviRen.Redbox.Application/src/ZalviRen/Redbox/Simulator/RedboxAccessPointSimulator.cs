/*
 * Simulates an access point's BLE peripheral. It registers a scan response with the mock adapter,
 * takes writes on the request characteristic, and answers through the status and response
 * characteristics. Until 64 bytes of peer key have arrived, writes are gathered as a key exchange.
 * After that, each write passes through the security manager, is gathered into a checksummed
 * packet and is routed to a simulated device in DevicesOnNetwork. Init must run before any write
 * is handled, since it attaches the write and disconnect handlers. A disconnection drops the
 * security state, so each connection starts with a new key exchange.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Security;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;

namespace ZalviRen.Redbox.Simulator
{
    public class RedboxAccessPointSimulator
    {
        #region Properties
        public RedboxScanResponseSimulator ScanManager;

        private MockBleAdapter _adapter;
        private SecurityManager _security;
        private MockBleCharacteristic StatusChar;
        protected MockBleCharacteristic ResponseChar;
        /// <summary>
        /// Keyed by device id; the entry under DeviceId.RedboxConnectedId is the device the phone
        /// is connected to, and it survives ClearDevices.
        /// </summary>
        public Dictionary<DeviceId, RedboxDeviceSimulator> DevicesOnNetwork;

        /// <summary>
        /// True from the moment a shared secret is set up until the peripheral reports a
        /// disconnection.
        /// </summary>
        private bool _isAuthenticated => _security != null;

        private List<byte> _ecdhKey = new List<byte>();
        private List<byte> _requestBuilder = new List<byte>();
        /// <summary>
        /// The destination of the last routed request; it also serves as the target of XMODEM
        /// chunks during an upload.
        /// </summary>
        private RedboxDeviceSimulator _fileReceiver;
        /// <summary>
        /// Both cloud ids stay empty when the access point is built by the constructor that takes
        /// only an id and a name.
        /// </summary>
        public readonly string DeviceCloudId = string.Empty;
        public readonly string SiteCloudId = string.Empty;
        #endregion

        #region Events
        public delegate void OnDeviceSimulatorsInitEventHandler(List<string> deviceUUIDsToInit);
        public event OnDeviceSimulatorsInitEventHandler RedboxDevicesInit = (deviceUUIDsToInit) => { };

        #endregion

        #region Construction
        /// <summary>
        /// This constructor does not generate the peripheral, so Init is what creates it before the
        /// handlers are attached.
        /// </summary>
        public RedboxAccessPointSimulator(MockBleAdapter adapter, Guid id, bool isFixture, string deviceName)
        {
            _adapter = adapter;
            ScanManager = new RedboxScanResponseSimulator(id, isFixture, deviceName);
            _adapter.AddScanningDevice(ScanManager);
            DevicesOnNetwork = new Dictionary<DeviceId, RedboxDeviceSimulator>();
            
        }

        public RedboxAccessPointSimulator(MockBleAdapter adapter, GroupId groupId, Device device)
        {
            _adapter = adapter;
            DeviceCloudId = device.CloudId;
            SiteCloudId = device.SiteCloudId;
            ScanManager = new RedboxScanResponseSimulator(new Guid(device.CloudId), groupId, device.NetworkAddress, device.Capabilities, device.ScanResponseFlags, AdvertisedName(device));
            _adapter.AddScanningDevice(ScanManager);
            ScanManager.GenerateDevice();
            DevicesOnNetwork = new Dictionary<DeviceId, RedboxDeviceSimulator>();
        }


        #endregion

        #region Methods
        public void AddDevice(DeviceId id, RedboxDeviceSimulator sim)
        {
            // Removing the handler before adding it keeps the access point from handling a clone
            // twice when the same simulator is added again. Dictionary.Add still throws on a
            // duplicate id.
            sim.GroupCloned -= GroupCloned;
            sim.GroupCloned += GroupCloned;
            DevicesOnNetwork.Add(id, sim);
        }

        private void GroupCloned(object sender, GroupCloneEventArgs e)
        {
            CloneGroupTable(e.GroupTable, e.GroupId);
        }

        public void ClearDevices()
        {
            // The keys are copied with ToList first, because removing entries from the dictionary
            // while enumerating it directly would throw.
            foreach (DeviceId id in DevicesOnNetwork.Where(d => d.Key != DeviceId.RedboxConnectedId).Select(kvp => kvp.Key).ToList())
            {
                DevicesOnNetwork.Remove(id);
            }
        }

        /// <summary>
        /// The scan entry advertises the given device's group and address but keeps this access
        /// point's capabilities and flags, with the GroupMaster bit set or cleared and the
        /// device's completed firmware update added. It stays the same peripheral, so later
        /// connections reach the same request handlers.
        /// </summary>
        public void ReplaceDevice(RedboxDeviceSimulator sim, bool isGroupMaster = false)
        {

            this.RemoveDeviceScan();
            Device device = sim.ToDevice();

            // Only the OtaCompletedSuccessful bit is taken from the device. Every other bit is
            // this access point's own, and the GroupMaster bit is then forced to match
            // isGroupMaster.
            var flags = this.ScanManager.Flags | (device.ScanResponseFlags & RedboxDeviceFlags.OtaCompletedSuccessful);
            if (isGroupMaster)
            {
                flags = flags | RedboxDeviceFlags.GroupMaster;
            }
            else
            {
                flags = flags & ~RedboxDeviceFlags.GroupMaster;
            }
            ScanManager.GroupId = sim.GroupId;
            ScanManager.Address = device.NetworkAddress;
            ScanManager.Flags = flags;
            ScanManager.RegenerateScanResponse();
            _adapter.AddScanningDevice(ScanManager);
        }

        /// <summary>
        /// A device advertises its model name and its MAC id, e.g. "rPP20 D 1A:04"; the app reads
        /// the MAC id of the legacy scan formats from the end of the name.
        /// </summary>
        private static string AdvertisedName(Device device)
        {
            var macId = device.MacId ?? string.Empty;
            // A MacId of any other length, including a null one, yields just the model name.
            return macId.Length == 4 ? $"{device.ModelName} {macId.Substring(0, 2)}:{macId.Substring(2)}" : device.ModelName;
        }

        public void RemoveDeviceScan()
        {
            _adapter.RemoveScanningDevice(ScanManager.Id);
        }
        public void AddDeviceScan()
        {
            // Removing the entry first keeps the adapter from holding the same scan entry twice.
            RemoveDeviceScan();
            _adapter.AddScanningDevice(ScanManager);
        }

        public void CloneGroupTable(List<byte[]> groupTable, string groupIdStr)
        {
            GroupId groupId = new GroupId(groupIdStr);

            //Clone group table to each common device
            foreach (KeyValuePair<DeviceId, RedboxDeviceSimulator> kvp in DevicesOnNetwork.Where(d => d.Value.GroupId == groupId).ToList())
            {
                // Each matching device is given the same list instance, so a later change to the
                // list is seen by all of them, the sending device included when it is in that
                // group.
                kvp.Value.GroupTableDeviceRows = groupTable;
            }
        }


        public void Init()
        {
            ScanManager.GenerateDevice();
            var device = ScanManager.CurrentDevice;

            device.Disconnected -= HandleDisconnection;
            device.Disconnected += HandleDisconnection;

            // The request, status and response characteristics all come from this one service; the
            // First calls throw if one of them is missing.
            var service = ScanManager.CurrentDevice.GetService(NlightBleLink.ServiceId);

            MockBleCharacteristic requestChar = (MockBleCharacteristic)(service.Characteristics.Where(c => c.Id == NlightBleLink.RequestCharacteristicId).First());
            requestChar.OnWrite -= HandleChunk;
            requestChar.OnWrite += HandleChunk;
            StatusChar = (MockBleCharacteristic)(service.Characteristics.Where(c => c.Id == NlightBleLink.StatusCharacteristicId).First());
            ResponseChar = (MockBleCharacteristic)(service.Characteristics.Where(c => c.Id == NlightBleLink.ResponseCharacteristicId).First());
        }

        private void HandleDisconnection(object sender, ZalviRen.Foundation.BluetoothLE.BleDeviceConnectionEventArgs e)
        {
            _security = null;
        }

        private void HandleChunk(byte[] chunk)
        {
            if (_isAuthenticated)
            {
                // Once encrypted, every incoming chunk goes through the security manager before
                // assembly. Responses go the other way through Decode in SendResponse.
                AssembleRequest(_security.Encode(chunk));
                return;
            }
            AssembleECDHKey(chunk); //if we're not authenticated, we assume we're establishing encryption channel

        }

        public void AssembleECDHKey(byte[] chunk)
        {
            foreach (byte b in chunk)
            {
                this._ecdhKey.Add(b);
            }

            // Bytes beyond the first 64 are discarded with the reset buffer. For example, chunks
            // of 20, 20, 20 and 20 bytes trigger the handshake on the fourth, and the last 16
            // bytes are dropped.
            if (_ecdhKey.Count >= 64)
            {
                byte[] key = _ecdhKey.Take(64).ToArray();
                InitiateEncryption(key);
                _ecdhKey = new List<byte>();
            }
        }

        public void InitiateEncryption(byte[] otherKey)
        {
            SecurityManager security = new SecurityManager(false);
            Tuple<byte[], byte[]> keys = SecurityHelper.DerivePubKeyAndSharedSecret(otherKey);
            byte[] pubkey = keys.Item1;
            byte[] secret = keys.Item2;
            security.Init(secret);
            _security = security;
            // The public key is sent unencoded because the peer needs it to derive the same secret
            // before it can read encoded data.
            SendResponse(pubkey, false);
        }


        public void AssembleRequest(byte[] chunk)
        {
            // During a file upload the written chunks that are no request are the XMODEM transfer.
            if (_requestBuilder.Count == 0 && chunk[0] != 0xa5 && _fileReceiver != null && _fileReceiver.IsReceivingFile)
            {
                var reply = _fileReceiver.ReceiveFileChunk(chunk);
                if (reply != null)
                {
                    SendResponse(reply, true);
                }
                return;
            }
            if (_requestBuilder.Count == 0 && chunk[0] != 0xa5)
            {
                return;
            }
            foreach (var b in chunk)
            {
                this._requestBuilder.Add(b);
            }


            // Byte 9 of a request holds its total length, checksum included. With a length of 30
            // and 20-byte writes, the first write waits, the second brings the count to 40, and 30
            // bytes are processed while the other 10 are dropped.
            int len = _requestBuilder[9];
            if (_requestBuilder.Count >= len)
            {
                byte[] packet = _requestBuilder.Take(len).ToArray();
                _requestBuilder = new List<byte>();
                ProcessRequest(packet);
            }
        }

        public void ProcessRequest(byte[] packet)
        {
            byte chksumHigh;
            byte chksumLow;
            // The checksum covers every byte except the last two, which carry the expected value
            // high byte first.
            BitHelper.Checksum(packet, 0, packet.Length - 2, out chksumHigh, out chksumLow);
            int chk1 = ((int)chksumHigh << 8) + chksumLow;
            int chk2 = ((int)packet[packet.Length - 2] << 8) + packet[packet.Length - 1];
            if (chk1 != chk2)
            {
                // On a mismatch, a failed status with 65535 is notified and the request is dropped
                // without a response.
                RedboxStatus status = new RedboxStatus(false, 65535);
                this.StatusChar.Notify(status.ToBytesForMocksOnly());
                return;
            }
            else
            {
                // The echoed checksum tells the sender which packet was accepted; it is notified
                // before any response data.
                RedboxStatus status = new RedboxStatus(true, chk2);
                this.StatusChar.Notify(status.ToBytesForMocksOnly());
            }


            var request = SensorNetPacket.FromBytes(packet, 0);

            RespondToRequest(request);

            //RESET_DEVICE
            if (request.Subject == SensorNetSubject.RedboxPackets && request.Payload[0] == 0x11)
            {
                (ResponseChar.Device as MockBleDevice).FakeDisconnection();
                // The cloud ids of all devices on the network, duplicates removed, are handed to
                // listeners so they can rebuild the simulators after the reset.
                var uuidsToRemove = DevicesOnNetwork.Select(kvp => kvp.Value.CloudId).Distinct().ToList(); ;
                RedboxDevicesInit.Invoke(uuidsToRemove);

            }
        }

        public void RespondToRequest(SensorNetPacket request)
        {
            var device = FindDestination(request.DestinationID);
            if (device == null) { return; }

            // The destination is remembered even when it has nothing to say, so that following
            // non-request chunks reach it as file data.
            byte[] response = device.BuildResponseTo(request);
            _fileReceiver = device;
            if (response.Length == 0) { return; }
            SendResponse(response, true);
            // Sending order matters: first the response, then any pending file transfer request,
            // then any deploy status on the status characteristic. Each is taken, so it is sent
            // only once.
            var fileTransferRequest = _fileReceiver.TakeFileTransferRequest();
            if (fileTransferRequest != null)
            {
                SendResponse(fileTransferRequest, true);
            }
            var deployStatus = _fileReceiver.TakeDeployStatus();
            if (deployStatus != null)
            {
                this.StatusChar.Notify(deployStatus.ToBytesForMocksOnly());
            }
        }


        /// <summary>
        /// A request for the air gateway goes to the edge device mapped for the group; otherwise
        /// the connected device answers it when it is an edge device itself, and passes it on to
        /// the edge device it reports to when that one is in reach. A connected edge device passes
        /// any other request on to the device of its network at that address.
        /// </summary>
        private RedboxDeviceSimulator FindDestination(DeviceId id)
        {
            // An exact entry in DevicesOnNetwork always wins over the routing through the
            // connected device.
            if (DevicesOnNetwork.TryGetValue(id, out var device))
            {
                return device;
            }
            if (!DevicesOnNetwork.TryGetValue(DeviceId.RedboxConnectedId, out var connected))
            {
                return null;
            }
            if (connected.IsEdgeDevice)
            {
                return id == DeviceId.AirGatewayAlias ? connected : connected.NetworkedDevice(id.ToNetworkAddress());
            }
            if (id != DeviceId.AirGatewayAlias)
            {
                return null;
            }
            // A non-edge connected device reaches the air gateway only if its edge device's
            // address is itself an entry here; otherwise null is returned.
            DevicesOnNetwork.TryGetValue(connected.EdgeDeviceAddress.ToDeviceId(), out device);
            return device;
        }

        public void SendResponse(byte[] data, bool encode = true)
        {
            // Responses are notified in slices of at most 20 bytes. A 45-byte response goes out as
            // slices starting at 0, 20 and 40.
            SimpleBinaryChunk chunk = new SimpleBinaryChunk(data);

            const int lenPerChunk = 20;
            for (int i = 0; i < chunk.Length; i += lenPerChunk)
            {
                byte[] slice = chunk.GetBytes(i, lenPerChunk);
                if (encode)
                {
                    // Encoding needs a security manager, so encoded responses are only possible
                    // after the key exchange has set one up.
                    this.ResponseChar.Notify(this._security.Decode(slice));
                }
                else
                {
                    this.ResponseChar.Notify(slice);
                }
            }
        }
        #endregion
    }
}
