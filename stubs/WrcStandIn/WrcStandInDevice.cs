// Stand-in for a WRC (Bluetooth mesh) device, which can't be had here: a simulated peripheral for
// 001's simulated adapter (MockBleAdapter). Not the device; it lets the program's WRC code run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Logging;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Helpers;

namespace WrcStandIn
{
    /// <summary>
    /// A WRC device in range of the simulated adapter. It advertises what its state gives (the
    /// configuration service, the mesh provisioning service, the mesh proxy, each with its WRC
    /// info; in turn when it offers more than one) and answers the writes and reads of its GATT
    /// services through the handlers its services register. As a mesh node it hears the network
    /// PDUs of the other stand-in devices in range and sends its own to them. One device object
    /// stands for the peripheral across scans; each connection gets a new key exchange session.
    /// </summary>
    public class WrcStandInDevice : MockScanResponseGenerator
    {
        /// <summary>
        /// Who may write or read a characteristic.
        /// </summary>
        public enum Access
        {
            /// <summary>Anyone, in plain bytes (the key exchange itself).</summary>
            Open,
            /// <summary>A session with keys, encrypted (authentication).</summary>
            Encrypted,
            /// <summary>A session authenticated with either passcode, encrypted.</summary>
            Authenticated,
            /// <summary>A session authenticated with the configuration passcode, encrypted.</summary>
            Configuration
        }

        private static readonly ILog Log = LogProvider.For<WrcStandInDevice>();

        /// <summary>
        /// A device answers a write a moment after it, as an indication.
        /// </summary>
        private const int AnswerDelayMilliseconds = 50;

        /// <summary>
        /// A device that offers several services advertises each in turn, for this long.
        /// </summary>
        private const int AdvertisingSetMilliseconds = 1000;

        /// <summary>
        /// A device leaves its network this long after it answered the request to, once the answer
        /// is out.
        /// </summary>
        private const int ResetDelayMilliseconds = 300;

        private static readonly byte[] ProvisioningServiceUuid = { 0x27, 0x18 };
        private static readonly byte[] ProxyServiceUuid = { 0x28, 0x18 };

        private readonly object _lock = new object();
        private readonly Dictionary<Guid, (Action<byte[]> Handler, Access Access)> _writes = new Dictionary<Guid, (Action<byte[]>, Access)>();
        private readonly Dictionary<Guid, (Func<byte[]> Handler, Access Access)> _reads = new Dictionary<Guid, (Func<byte[]>, Access)>();
        private MockBleDevice _device;
        private List<List<BleAdvertisementValue>> _advertisingSets = new List<List<BleAdvertisementValue>>();
        private int _advertisingSet;
        private Timer _advertisingTimer;

        public WrcStandInDevice(WrcDeviceState state, WrcMesh mesh) : base(GattTable(), state.Id)
        {
            State = state;
            Mesh = mesh;
            new KeyExchangeService(this);
            new ConfigurationService(this);
            new SmartphoneProvisioningService(this);
            new MeshProvisioningService(this);
            Proxy = new ProxyService(this);
            Node = new MeshNode(this);
            Node.AddModel(new ConfigurationServerModel(this).Answer);
            Node.AddModel(new NodeModel(this).Answer);
            Node.AddModel(new ConfiguratorModel(this).Answer);
            mesh.Add(this);
            Advertise();
        }

        public WrcDeviceState State { get; }

        /// <summary>
        /// Gets the stand-in devices in range, which hear this one's network PDUs.
        /// </summary>
        public WrcMesh Mesh { get; }

        public MeshNode Node { get; }

        public ProxyService Proxy { get; }

        /// <summary>
        /// Puts a factory-fresh device (application and stack firmware 1.0.0) in range of the
        /// simulated adapter, and of the stand-in devices already in its range.
        /// </summary>
        public static WrcStandInDevice PutInRange(MockBleAdapter adapter, Guid id, string name, ushort deviceType)
        {
            var device = new WrcStandInDevice(new WrcDeviceState(id, name, deviceType, new byte[] { 1, 0, 0 }, new byte[] { 1, 0, 0 }), WrcMesh.Of(adapter));
            adapter.AddScanningDevice(device);
            return device;
        }

        /// <summary>
        /// Gets the key exchange session of the current connection; null while not connected.
        /// </summary>
        public KeyExchangeSession Session { get; private set; }

        /// <summary>
        /// The device's services: configuration, key exchange, smartphone provisioning, mesh proxy
        /// and mesh provisioning, as the program's links define them.
        /// </summary>
        private static List<BleServiceDefinition> GattTable()
        {
            return WrcJalrotraConfigDeviceLink.Services
                .Concat(WrcSmartphoneProvisioningDeviceLink.SmartphoneServices.ToList())
                .Concat(BleMeshProxyLink.Services)
                .Concat(BleMeshProvisioningLink.Services)
                .GroupBy(s => s.Id)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Builds the peripheral once and wires each characteristic's writes and reads to the
        /// handlers; later scans find the same peripheral.
        /// </summary>
        public override MockBleDevice GenerateDevice()
        {
            lock (_lock)
            {
                if (_device != null)
                {
                    return _device;
                }

                _device = base.GenerateDevice();
                _device.SetDeviceName(State.Name);
                _device.Connected += (sender, e) =>
                {
                    NewSession(new KeyExchangeSession());
                    lock (_lock)
                    {
                        Proxy.Connected();
                    }
                };
                _device.Disconnected += (sender, e) => NewSession(null);
                foreach (var characteristic in Services.SelectMany(s => _device.GetService(s.Id).Characteristics).Cast<MockBleCharacteristic>())
                {
                    var id = characteristic.Id;
                    characteristic.OnWrite += data => Written(id, data);
                    characteristic.OnRead += () => characteristic.Notify(Read(id));
                }
                return _device;
            }
        }

        private void NewSession(KeyExchangeSession session)
        {
            lock (_lock)
            {
                Session = session;
            }
        }

        /// <summary>
        /// Registers what a write to the characteristic does; the handler gets the plain bytes.
        /// </summary>
        public void OnWrite(Guid characteristic, Access access, Action<byte[]> handler)
        {
            _writes[characteristic] = (handler, access);
        }

        /// <summary>
        /// Registers what a read of the characteristic answers, in plain bytes.
        /// </summary>
        public void OnRead(Guid characteristic, Access access, Func<byte[]> handler)
        {
            _reads[characteristic] = (handler, access);
        }

        /// <summary>
        /// Sends the value as a notification or indication a moment later, encrypted for the
        /// session it was meant for (or in plain bytes, for the mesh services, which secure their
        /// own PDUs); nothing is sent once that session has ended.
        /// </summary>
        public void Indicate(Guid characteristic, byte[] value, bool plain = false)
        {
            var session = Session;
            Task.Run(async () =>
            {
                await Task.Delay(AnswerDelayMilliseconds).ConfigureAwait(false);
                lock (_lock)
                {
                    if (Session == session && session != null && (plain || session.HasKeys))
                    {
                        Characteristic(characteristic).Notify(plain ? value : session.ToPhone(value));
                    }
                }
            });
        }

        /// <summary>
        /// Notifies the connected phone of the value now, in plain bytes.
        /// </summary>
        public void Notify(Guid characteristic, byte[] value)
        {
            lock (_lock)
            {
                if (Session != null)
                {
                    Characteristic(characteristic).Notify(value);
                }
            }
        }

        /// <summary>
        /// Sends network PDUs the device built to a destination, a moment later: to the phone
        /// connected to it when its proxy filter lets them through, and on the air.
        /// </summary>
        public void Transmit(ushort destination, List<byte[]> pdus)
        {
            Task.Run(async () =>
            {
                await Task.Delay(AnswerDelayMilliseconds).ConfigureAwait(false);
                lock (_lock)
                {
                    foreach (var pdu in pdus)
                    {
                        Proxy.Forward(destination, pdu);
                    }
                }
                Mesh.Transmit(this, pdus);
            });
        }

        /// <summary>
        /// Takes a network PDU another device sent: the device handles it when it is addressed
        /// to it, and otherwise relays it to its phone, through the proxy filter.
        /// </summary>
        public void Hear(byte[] encrypted)
        {
            lock (_lock)
            {
                var pdu = Node.Decode(encrypted, PduType.Network);
                if (pdu == null)
                {
                    return;
                }
                var destination = MeshNode.AddressValue(pdu.Destination);
                if (State.IsAddressedBy(destination))
                {
                    Node.Receive(pdu);
                }
                else
                {
                    Proxy.Forward(destination, encrypted);
                }
            }
        }

        /// <summary>
        /// Leaves the network and takes the factory passcodes a moment later, once the answer
        /// that announced it is out; a phone connected to the device loses the link.
        /// </summary>
        public void ResetLater()
        {
            Task.Run(async () =>
            {
                await Task.Delay(ResetDelayMilliseconds).ConfigureAwait(false);
                lock (_lock)
                {
                    State.RestoreManufacturingDefaults();
                    Log.Info($"{State.Name}: left its network, manufacturing defaults restored");
                    Advertise();
                }
                DropLink();
            });
        }

        /// <summary>
        /// Drops the link after the given time, as the device does when it refuses a phone or
        /// restarts.
        /// </summary>
        public void DropLink(int afterMilliseconds = 0)
        {
            Task.Run(async () =>
            {
                await Task.Delay(afterMilliseconds).ConfigureAwait(false);
                if (_device?.State == ConnectionState.Connected)
                {
                    Log.Info($"{State.Name}: dropping the link");
                    _device.FakeDisconnection();
                }
            });
        }

        /// <summary>
        /// Advertises what the state gives a moment later, as a device restarting its advertising
        /// after it switched a service on.
        /// </summary>
        public void AdvertiseLater()
        {
            Task.Delay(AdvertisingSetMilliseconds).ContinueWith(_ => Advertise());
        }

        /// <summary>
        /// Advertises what the state gives, each with the name and the WRC info: the mesh
        /// provisioning service with the device UUID (the only one in PB-GATT mode), the
        /// configuration service, the mesh proxy service with the network id. A device that offers
        /// more than one advertises them in turn.
        /// </summary>
        public void Advertise()
        {
            var sets = new List<List<BleAdvertisementValue>>();
            if (State.AdvertisesConfiguration && !State.PbGattMode)
            {
                sets.Add(AdvertisingSet(new BleAdvertisementValue(AdvertisingDataType.PartialListOf128BitServiceClassUuids, AdvertisedUuid(WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId))));
            }
            if (State.AdvertisesProvisioning)
            {
                sets.Add(AdvertisingSet(new BleAdvertisementValue(AdvertisingDataType.IncompleteLocalService16BitIdList, ProvisioningServiceUuid),
                    new BleAdvertisementValue(AdvertisingDataType.ServiceData, State.Uuid.Concat(new byte[2]).ToArray())));
            }
            if (State.AdvertisesProxy && !State.PbGattMode)
            {
                sets.Add(AdvertisingSet(new BleAdvertisementValue(AdvertisingDataType.IncompleteLocalService16BitIdList, ProxyServiceUuid),
                    new BleAdvertisementValue(AdvertisingDataType.ServiceData, new byte[1].Concat(SecurityProtocolHelper.Mesh_K3(State.NetworkKey)).ToArray())));
            }

            lock (_lock)
            {
                _advertisingSets = sets;
                _advertisingSet = 0;
                OtherAdvertisedValues = sets[0];
                ScanResponse = State.WrcInfo();
                if (sets.Count > 1 && _advertisingTimer == null)
                {
                    _advertisingTimer = new Timer(_ => NextAdvertisingSet(), null, AdvertisingSetMilliseconds, AdvertisingSetMilliseconds);
                }
            }
        }

        private List<BleAdvertisementValue> AdvertisingSet(params BleAdvertisementValue[] values)
        {
            return new[] { new BleAdvertisementValue(AdvertisingDataType.CompleteLocalName, Encoding.UTF8.GetBytes(State.Name)) }.Concat(values).ToList();
        }

        private void NextAdvertisingSet()
        {
            lock (_lock)
            {
                _advertisingSet = (_advertisingSet + 1) % _advertisingSets.Count;
                OtherAdvertisedValues = _advertisingSets[_advertisingSet];
            }
        }

        /// <summary>
        /// A 128-bit UUID as advertisements carry it: least significant byte first.
        /// </summary>
        private static byte[] AdvertisedUuid(Guid id)
        {
            var bytes = id.ToByteArray();
            Array.Reverse(bytes, 0, 4);
            Array.Reverse(bytes, 4, 2);
            Array.Reverse(bytes, 6, 2);
            Array.Reverse(bytes);
            return bytes;
        }

        private MockBleCharacteristic Characteristic(Guid id)
        {
            return _device.GetService(Services.First(s => s.Characteristics.Any(c => c.Id == id)).Id)
                          .Characteristics.Cast<MockBleCharacteristic>().First(c => c.Id == id);
        }

        private void Written(Guid id, byte[] data)
        {
            lock (_lock)
            {
                if (!_writes.TryGetValue(id, out var write))
                {
                    Log.Info($"{State.Name}: write to {id} not handled");
                    return;
                }
                if (!Allows(write.Access))
                {
                    Log.Warn($"{State.Name}: write to {id} refused, the phone is not authenticated");
                    return;
                }
                write.Handler(write.Access == Access.Open ? data : Session.FromPhone(data));
            }
        }

        /// <summary>
        /// A read that is not handled or not allowed answers no bytes.
        /// </summary>
        private byte[] Read(Guid id)
        {
            lock (_lock)
            {
                if (!_reads.TryGetValue(id, out var read) || !Allows(read.Access))
                {
                    Log.Warn($"{State.Name}: read of {id} refused");
                    return new byte[0];
                }
                var value = read.Handler();
                return read.Access == Access.Open ? value : Session.ToPhone(value);
            }
        }

        private bool Allows(Access access)
        {
            var session = Session;
            switch (access)
            {
                case Access.Open:
                    return session != null;
                case Access.Encrypted:
                    return session?.HasKeys == true;
                case Access.Authenticated:
                    return session?.Authenticated == true;
                default:
                    return session?.Authenticated == true && !session.IsControl;
            }
        }
    }
}
