using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Xunit;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Helpers;
using ZalviRen.WRC.Core.Nodes.Enums;

namespace ZalviRen.Tests.WrcCore
{
    /// <summary>
    /// Key derivation and network layer security against the sample data of the Bluetooth Mesh
    /// Profile specification, section 8 (8.1 key derivations, 8.3.1 message #1).
    /// </summary>
    public class MeshSecurityTests
    {
        private static readonly byte[] NetKey = Hex("7dd7364cd842ad18c17c2b820c84c3d6");
        private static readonly byte[] IvIndex = Hex("12345678");

        private static byte[] Hex(string hex) => Convert.FromHexString(hex);
        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

        [Fact]
        public void KeyDerivationsMatchTheSpecificationSamples()
        {
            Assert.Equal("b73cefbd641ef2ea598c2b6efb62f79c", Hex(SecurityProtocolHelper.Mesh_S1(Encoding.ASCII.GetBytes("test"))));
            Assert.Equal("f6ed15a8934afbe7d83e8dcb57fcf5d7", Hex(SecurityProtocolHelper.Mesh_K1(
                Hex("3216d1509884b533248541792b877f98"), Hex("2ba14ffa0df84a2831938d57d276cab4"), Hex("5a09d60797eeb4478aada59db3352a0d"))));

            var (encryptionKey, privacyKey, nid) = SecurityProtocolHelper.Mesh_K2(Hex("f7a2a44f8e8a8029064f173ddc1e2b00"), new byte[] { 0x00 });
            Assert.Equal(0x7f, nid);
            Assert.Equal("9f589181a0f50de73c8070c7a6d27f46", Hex(encryptionKey));
            Assert.Equal("4c715bd4a64b938f99b453351653124f", Hex(privacyKey));

            Assert.Equal("ff046958233db014", Hex(SecurityProtocolHelper.Mesh_K3(Hex("f7a2a44f8e8a8029064f173ddc1e2b00"))));
            Assert.Equal(0x38, SecurityProtocolHelper.Mesh_K4(Hex("3216d1509884b533248541792b877f98")));
        }

        [Fact]
        public void ControlMessageIsEncryptedObfuscatedAndReadBackAsInMessage1()
        {
            var pdu = new NetworkPdu(NetKey, IvIndex, NetworkPdu.ControlMessageType.ControlMessage, 0, 1,
                                     new Address("1201"), new Address("fffd"), Hex("034b50057e400000010000"));

            var secure = pdu.GetSecureNetworkPdu(PduType.Network);
            Assert.Equal("68eca487516765b5e5bfdacbaf6cb7fb6bff871f035444ce83a670df", Hex(secure));

            var received = new NetworkPdu(NetKey, IvIndex, secure, PduType.Network);
            Assert.Equal(NetworkPdu.ControlMessageType.ControlMessage, received.NetworkControl);
            Assert.Equal(0, received.TimeToLive);
            Assert.Equal(1, received.SequenceNumber);
            Assert.Equal("1201", Hex(received.Source.ToBytes()));
            Assert.Equal("fffd", Hex(received.Destination.ToBytes()));
            Assert.Equal("034b50057e400000010000", Hex(received.TransportPdu.GetBytes()));
        }

        [Fact]
        public void AlteredNetworkPduFailsTheNetMic()
        {
            var secure = Hex("68eca487516765b5e5bfdacbaf6cb7fb6bff871f035444ce83a670df");
            secure[10] ^= 0x01;

            Assert.Throws<InvalidCipherTextException>(() => new NetworkPdu(NetKey, IvIndex, secure, PduType.Network));
        }

        /// <summary>
        /// A proxy configuration message uses the proxy nonce (0x03, no CTL/TTL byte); the
        /// expected bytes were worked out from the specification's formulas with another AES
        /// implementation.
        /// </summary>
        [Fact]
        public void ProxyConfigurationUsesTheProxyNonce()
        {
            var pdu = new NetworkPdu(NetKey, IvIndex, 1, new Address("0001"), new SetProxyFilterPdu(FilterType.InclusionList));

            Assert.Equal("6841f149fd627ad49705fdc07c4ef4b5113c0a", Hex(pdu.GetSecureNetworkPdu(PduType.Proxy)));
        }
    }
}
