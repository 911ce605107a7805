// Stand-in for a WRC (Bluetooth mesh) device: its network and transport layers, reading and
// building network PDUs with 011's classes. Not the device's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Crypto;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Logging;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Helpers;

namespace WrcStandIn
{
    /// <summary>
    /// The device as a mesh node: it decodes network PDUs of its network, reassembles segmented
    /// access messages addressed to it, decrypts them with its device key or an application key,
    /// hands them to its models and sends their answers back to the sender, encrypted with the
    /// key the request came with and segmented where they need it.
    /// </summary>
    public class MeshNode
    {
        private static readonly ILog Log = LogProvider.For<MeshNode>();

        private const int TimeToLive = 5;

        /// <summary>
        /// Bits of a sequence number that a segment's SeqZero carries.
        /// </summary>
        private const int SeqZeroMask = 0x1FFF;

        private readonly WrcStandInDevice _device;
        private readonly List<Func<ReceivedMessage, AccessPdu>> _models = new List<Func<ReceivedMessage, AccessPdu>>();

        /// <summary>
        /// Segments received so far, by source and SeqZero, each by its segment offset.
        /// </summary>
        private readonly Dictionary<(ushort, int), SortedDictionary<int, LowerTransportPdu>> _segments = new Dictionary<(ushort, int), SortedDictionary<int, LowerTransportPdu>>();

        public MeshNode(WrcStandInDevice device)
        {
            _device = device;
        }

        private WrcDeviceState State => _device.State;

        /// <summary>
        /// Adds a model: it answers the messages it knows (null for others).
        /// </summary>
        public void AddModel(Func<ReceivedMessage, AccessPdu> answer)
        {
            _models.Add(answer);
        }

        /// <summary>
        /// Decodes a network or proxy PDU (without its proxy header); null when it is not of the
        /// device's network.
        /// </summary>
        public NetworkPdu Decode(byte[] encrypted, PduType type)
        {
            if (!State.NetworkStarted || encrypted.Length < 14
                || (encrypted[0] & 0x7F) != SecurityProtocolHelper.Mesh_K2(State.NetworkKey, new byte[] { 0 }).nid)
            {
                return null;
            }
            try
            {
                return new NetworkPdu(State.NetworkKey, State.IvIndex, encrypted, type);
            }
            catch (InvalidCipherTextException)
            {
                return null;
            }
        }

        public static ushort AddressValue(Address address)
        {
            return address.ToBytes().BytesToUInt16();
        }

        /// <summary>
        /// Takes an access message addressed to the device, one segment at a time; control
        /// messages (segment acknowledgements) need nothing from it.
        /// </summary>
        public void Receive(NetworkPdu pdu)
        {
            if (pdu.NetworkControl != NetworkPdu.ControlMessageType.AccessMessage)
            {
                return;
            }

            var source = AddressValue(pdu.Source);
            var transport = pdu.TransportPdu;
            var sequenceNumber = pdu.SequenceNumber;
            List<LowerTransportPdu> segments;
            if (transport.IsSegmented)
            {
                // SeqZero is the low 13 bits of the first segment's sequence number, which the
                // message's nonce was built with.
                var seqZero = transport.SeqZeroBytes.BytesToUInt16() >> 2;
                if (!_segments.TryGetValue((source, seqZero), out var received))
                {
                    received = new SortedDictionary<int, LowerTransportPdu>();
                    _segments[(source, seqZero)] = received;
                }
                received[transport.CurrentSegment] = transport;
                if (received.Count <= transport.TotalSegments)
                {
                    return;
                }
                _segments.Remove((source, seqZero));
                segments = received.Values.ToList();
                sequenceNumber -= (sequenceNumber - seqZero) & SeqZeroMask;
            }
            else
            {
                segments = new List<LowerTransportPdu> { transport };
            }

            var destination = AddressValue(pdu.Destination);
            var message = Decrypt(pdu, sequenceNumber, segments);
            if (message == null)
            {
                Log.Warn($"{State.Name}: a message from {source:x4} to {destination:x4} does not decrypt with its keys");
                return;
            }

            foreach (var model in _models)
            {
                AccessPdu answer;
                try
                {
                    answer = model(message);
                }
                catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
                {
                    // A message with parameters the model cannot read is dropped, as on a device.
                    Log.Warn($"{State.Name}: {BitHelper.BytesToHex(message.Opcode)} not understood: {e.Message}");
                    return;
                }
                if (answer != null)
                {
                    Send(source, answer, message.Key, message.IsApplicationKey);
                    return;
                }
            }
            Log.Info($"{State.Name}: no answer to {BitHelper.BytesToHex(message.Opcode)} from {source:x4}");
        }

        /// <summary>
        /// Decrypts the upper transport PDU with the device key, or with the application key whose
        /// AID the message carries.
        /// </summary>
        private ReceivedMessage Decrypt(NetworkPdu pdu, int sequenceNumber, List<LowerTransportPdu> segments)
        {
            var first = segments[0];
            var keys = first.IsApplicationKey
                ? new[] { State.ConfigApplicationKey, State.ControlApplicationKey }.Where(k => k != null && SecurityProtocolHelper.Mesh_K4(k) == (first[0] & 0x3F))
                : new[] { State.DeviceKey };
            foreach (var key in keys)
            {
                try
                {
                    var accessPdu = LowerTransportPduManager.GetUpperTransportPduBytes(pdu.Source, pdu.Destination, sequenceNumber,
                        key, State.IvIndex, NetworkPdu.ControlMessageType.AccessMessage, segments);
                    return new ReceivedMessage(AddressValue(pdu.Source), AddressValue(pdu.Destination), key, first.IsApplicationKey, accessPdu);
                }
                catch (InvalidCipherTextException)
                {
                    // The other application key shares the AID, or the message is not for this key.
                }
            }
            return null;
        }

        /// <summary>
        /// Sends an access message from the device's primary element: its segments, each in a
        /// network PDU with the next sequence number, go to the phone connected to the device and
        /// on the air to the other devices.
        /// </summary>
        public void Send(ushort destination, AccessPdu message, byte[] key, bool isApplicationKey)
        {
            var source = new UnicastAddress(State.UnicastAddress.UInt16ToBytes());
            var target = new Address(destination.UInt16ToBytes());
            var sequenceNumber = State.NextSequenceNumber();
            var segments = new LowerTransportPduManager(source, target, sequenceNumber, key, isApplicationKey, State.IvIndex, message).Segments;
            var pdus = segments.Select((segment, i) => new NetworkPdu(State.NetworkKey, State.IvIndex, NetworkPdu.ControlMessageType.AccessMessage,
                    TimeToLive, i == 0 ? sequenceNumber : State.NextSequenceNumber(), source, target, segment.ToArray())
                .GetSecureNetworkPdu(PduType.Network)).ToList();
            _device.Transmit(destination, pdus);
        }
    }
}
