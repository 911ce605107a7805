// Stand-in for a WRC (Bluetooth mesh) device: its mesh proxy service, as 004's BleMeshProxyLink
// and BleMeshProxyClient use it. Not the device's code.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Logging;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Helpers;
using ZalviRen.WRC.Core.Nodes.Enums;

namespace WrcStandIn
{
    /// <summary>
    /// The mesh proxy service of a device in a network: the connected phone writes network PDUs,
    /// which the device takes when they are addressed to it and relays on the air otherwise, and
    /// proxy configuration PDUs that set its proxy filter; the device notifies the phone of the
    /// network PDUs its filter accepts, its own answers and those of the other devices. On a new
    /// connection it sends a secure network beacon with the network's IV index.
    /// </summary>
    public class ProxyService
    {
        private static readonly ILog Log = LogProvider.For<ProxyService>();

        /// <summary>
        /// The beacon follows the connection once the phone has had time to subscribe.
        /// </summary>
        private const int BeaconDelayMilliseconds = 200;

        private readonly WrcStandInDevice _device;

        /// <summary>
        /// The connection's proxy filter: an accept list (or a reject list) of destinations.
        /// </summary>
        private FilterType _filterType;
        private readonly HashSet<ushort> _filter = new HashSet<ushort>();

        public ProxyService(WrcStandInDevice device)
        {
            _device = device;
            device.OnWrite(BleMeshProxyLink.RequestCharacteristicId, WrcStandInDevice.Access.Open, OnProxyPdu);
        }

        private WrcDeviceState State => _device.State;

        /// <summary>
        /// A new connection starts with an empty accept list, and gets the beacon when the device
        /// is a proxy and the phone connected as a proxy client (it starts no key exchange).
        /// </summary>
        public void Connected()
        {
            _filterType = FilterType.InclusionList;
            _filter.Clear();
            if (State.AdvertisesProxy)
            {
                var beacon = SecureNetworkBeacon();
                var session = _device.Session;
                Task.Delay(BeaconDelayMilliseconds).ContinueWith(_ =>
                {
                    if (_device.Session == session && !session.KeyExchangeStarted)
                    {
                        _device.Notify(BleMeshProxyLink.ResponseCharacteristicId, beacon);
                    }
                });
            }
        }

        /// <summary>
        /// The proxy PDU header's low six bits give its type: network PDU, beacon, proxy
        /// configuration; the phone sends each whole (no segmentation).
        /// </summary>
        private void OnProxyPdu(byte[] data)
        {
            var type = (PduType)(data[0] & 0x3F);
            var encrypted = data.Skip(1).ToArray();
            var pdu = _device.Node.Decode(encrypted, type);
            if (pdu == null)
            {
                Log.Warn($"{State.Name}: a {type} PDU not of this device's network");
                return;
            }

            // The phone's own address joins the accept list, so the answers to what it sends reach
            // it.
            var source = MeshNode.AddressValue(pdu.Source);
            if (_filterType == FilterType.InclusionList)
            {
                _filter.Add(source);
            }

            if (type == PduType.Proxy)
            {
                Configure(pdu.TransportPdu.GetBytes());
                return;
            }

            var destination = MeshNode.AddressValue(pdu.Destination);
            if (State.IsAddressedBy(destination))
            {
                _device.Node.Receive(pdu);
            }
            if (destination < State.UnicastAddress || destination >= State.UnicastAddress + WrcDeviceState.ElementCount)
            {
                _device.Mesh.Transmit(_device, new List<byte[]> { encrypted });
            }
        }

        /// <summary>
        /// Proxy configuration: set the filter type (which empties the list), add or remove
        /// addresses; each is answered with the filter status.
        /// </summary>
        private void Configure(byte[] message)
        {
            var opcode = (ProxyConfigurationOpcode)message[0];
            // The phone lists the addresses in order, most significant byte first.
            var addresses = message.Skip(1).Chunk(2).Where(a => a.Length == 2).Select(a => a.BytesToUInt16());
            switch (opcode)
            {
                case ProxyConfigurationOpcode.SetFilterType:
                    _filterType = (FilterType)message[1];
                    _filter.Clear();
                    break;
                case ProxyConfigurationOpcode.AddAddressesToFilter:
                    _filter.UnionWith(addresses);
                    break;
                case ProxyConfigurationOpcode.RemoveAddressesFromFilter:
                    _filter.ExceptWith(addresses);
                    break;
                default:
                    return;
            }
            Log.Info($"{State.Name}: proxy filter {_filterType} {string.Join(", ", _filter.Select(a => a.ToString("x4")))}");

            var status = new ProxyFilterStatusPdu(_filterType, (short)_filter.Count);
            var source = new ZalviRen.WRC.Core.Addresses.UnicastAddress(State.UnicastAddress.UInt16ToBytes());
            var pdu = new NetworkPdu(State.NetworkKey, State.IvIndex, State.NextSequenceNumber(), source, status);
            _device.Indicate(BleMeshProxyLink.ResponseCharacteristicId, new[] { (byte)PduType.Proxy }.Concat(pdu.GetSecureNetworkPdu(PduType.Proxy)).ToArray(), true);
        }

        /// <summary>
        /// Notifies the phone of a network PDU that its filter lets through.
        /// </summary>
        public void Forward(ushort destination, byte[] encrypted)
        {
            if (_filter.Contains(destination) == (_filterType == FilterType.InclusionList))
            {
                _device.Notify(BleMeshProxyLink.ResponseCharacteristicId, new[] { (byte)PduType.Network }.Concat(encrypted).ToArray());
            }
        }

        /// <summary>
        /// The secure network beacon with its proxy header: type, flags, network id, IV index and
        /// the first eight bytes of its CMAC under the beacon key.
        /// </summary>
        private byte[] SecureNetworkBeacon()
        {
            var beaconKey = SecurityProtocolHelper.Mesh_K1(State.NetworkKey, SecurityProtocolHelper.Mesh_S1(Encoding.UTF8.GetBytes("nkbk")),
                new byte[] { 0x69, 0x64, 0x31, 0x32, 0x38, 0x01 });
            var authenticated = new byte[] { 0 }.Concat(SecurityProtocolHelper.Mesh_K3(State.NetworkKey)).Concat(State.IvIndex).ToArray();
            var authentication = SecurityProtocolHelper.Aes128Cmac(beaconKey, authenticated).Take(8);
            return new byte[] { (byte)PduType.Mesh, 0x01 }.Concat(authenticated).Concat(authentication).ToArray();
        }
    }
}
