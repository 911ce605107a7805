using System;
using System.Linq;
using Xunit;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Helpers;
using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

namespace ZalviRen.Tests.WrcCore
{
    /// <summary>
    /// Lower transport segmentation and reassembly with the Bluetooth Mesh Profile specification's
    /// message #6 (8.3.6: a Config AppKey Add under the device key, sent in two segments), and
    /// the proxy SAR split.
    /// </summary>
    public class TransportSegmentationTests
    {
        private static readonly byte[] NetKey = Hex("7dd7364cd842ad18c17c2b820c84c3d6");
        private static readonly byte[] DeviceKey = Hex("9d6dd0e96eb25dc19a40ed9914f8f03f");
        private static readonly byte[] IvIndex = Hex("12345678");
        private static readonly Address Source = new Address("0003");
        private static readonly Address Destination = new Address("1201");
        private const int Sequence = 0x3129ab;

        private static readonly string[] Segments = { "8026ac01ee9dddfd2169326d23f3afdf", "8026ac21cfdc18c52fdef772e0e17308" };
        private static readonly string[] NetworkPdus =
        {
            "68cab5c5348a230afba8c63d4e686364979deaf4fd40961145939cda0e",
            "681615b5dd4a846cae0c032bf0746f44f1b8cc8ce5edc57e55beed49c0"
        };

        private static byte[] Hex(string hex) => Convert.FromHexString(hex);
        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

        private static ConfigAppKeyAddPdu AppKeyAdd() =>
            new ConfigAppKeyAddPdu(new AppKeyAddPayload(Hex("563412"), Hex("63964771734fbd76e3b40519d1d94a48")));

        [Fact]
        public void AccessMessageIsSegmentedAndSentAsInMessage6()
        {
            var segments = new LowerTransportPduManager(Source, Destination, Sequence, DeviceKey, false, IvIndex, AppKeyAdd()).Segments;

            Assert.Equal(Segments, segments.Select(s => Hex(s.GetBytes())));

            // Each segment travels in its own network PDU with the next sequence number.
            var sent = segments.Select((s, i) => new NetworkPdu(NetKey, IvIndex, NetworkPdu.ControlMessageType.AccessMessage, 4,
                                                                Sequence + i, Source, Destination, s.GetBytes())
                                                     .GetSecureNetworkPdu(PduType.Network));
            Assert.Equal(NetworkPdus, sent.Select(Hex));
        }

        [Fact]
        public void ReceivedSegmentsReassembleIntoTheAccessPayload()
        {
            var received = NetworkPdus.Select(p => new NetworkPdu(NetKey, IvIndex, Hex(p), PduType.Network)).ToList();
            var transport = received.Select(p => p.TransportPdu).ToList();

            Assert.All(transport, t => Assert.True(t.IsSegmented));
            Assert.Equal(new[] { 0, 1 }, transport.Select(t => t.CurrentSegment));
            Assert.Equal(new[] { 1, 1 }, transport.Select(t => t.TotalSegments));
            // SeqZero 0x09ab as the segment acknowledgement carries it (shifted past two RFU bits).
            Assert.Equal("26ac", Hex(transport[0].SeqZeroBytes));

            var upper = LowerTransportPduManager.GetUpperTransportPduBytes(received[0].Source, received[0].Destination, received[0].SequenceNumber,
                DeviceKey, IvIndex, NetworkPdu.ControlMessageType.AccessMessage, transport);

            Assert.Equal("0056341263964771734fbd76e3b40519d1d94a48", Hex(upper));
        }

        [Fact]
        public void ProxySarSplitsIntoNineteenByteFrames()
        {
            var single = new SegmentationAlgorithm(new byte[19], SegmentationAlgorithm.PayloadType.ProvisioningPdu).GetSegments();
            Assert.Equal(new[] { "03" + new string('0', 38) }, single.Select(Hex));

            var payload = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
            var frames = new SegmentationAlgorithm(payload, SegmentationAlgorithm.PayloadType.NetworkPdu).GetSegments();

            Assert.Equal(new byte[] { 0x40, 0x80, 0xC0 }, frames.Select(f => f[0]));
            Assert.Equal(payload, frames.SelectMany(f => f.Skip(1)));
            Assert.Equal(new[] { 20, 20, 3 }, frames.Select(f => f.Length));
        }
    }
}
