namespace ZalviRen.WRC.Core
{
    using ZalviRen.Utils.Bits;
    using ZalviRen.Utils.Validation;
    using ZalviRen.WRC.Core.Addresses;
    using ZalviRen.WRC.Core.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents a Network Pdu
    /// </summary>
    public class NetworkPdu : BaseImmutablePdu
    {
        /// <summary>
        /// The encryption key
        /// </summary>
        private readonly byte[] EncryptionKey;
        /// <summary>
        /// The privacy key
        /// </summary>
        private readonly byte[] PrivacyKey;
        /// <summary>
        /// The iv index
        /// </summary>
        private readonly byte[] IvIndex;
        /// <summary>
        /// The 7th bit in an 8-bit byte
        /// </summary>
        private const int MostSignificantBitValue = 0b_1000_0000;
        /// <summary>
        /// The location of the MSB of the first octet
        /// </summary>
        private const int MostSignificantBitLocation = 0x7;
        /// <summary>
        /// The length of the random position in the Privacy Material
        /// </summary>
        private const int PrivacyRandomLength = 7;
        /// <summary>
        /// The sequence number location
        /// </summary>
        private const int SequenceNumberLocation = 2;
        /// <summary>
        /// The sequence number length
        /// </summary>
        private const int SequenceNumberLength = 3;
        /// <summary>
        /// The source address location
        /// </summary>
        private const int SourceAddressLocation = 5;
        /// <summary>
        /// The source address length
        /// </summary>
        private const int SourceAddressLength = 2;
        /// <summary>
        /// The destination address location
        /// </summary>
        private const int DestinationAddressLocation = 7;
        /// <summary>
        /// The destination address length
        /// </summary>
        private const int DestinationAddressLength = 2;
        /// <summary>
        /// The transport PDU location
        /// </summary>
        private const int TransportPduLocation = 9;
        /// <summary>
        /// The header location
        /// </summary>
        private const int HeaderLocation = 0x1;
        /// <summary>
        /// The length of the obfuscated header
        /// </summary>
        private const int HeaderLength = 6;
        /// <summary>
        /// The IV index n network identifier location
        /// </summary>
        private const int IvIndex_NetworkId_Location = 0x0;
        /// <summary>
        /// The maximum time to live
        /// </summary>
        private const int MaximumTimeToLive = 127;
        /// <summary>
        /// The length of the IV index
        /// </summary>
        private const int IvIndexLength = 4;
        /// <summary>
        /// The length of the op code
        /// </summary>
        private const int OpCodeLength = 1;
        /// <summary>
        /// All but least significant bit.
        /// </summary>
        private const byte allButLeastSignificantBit = 0b1111_1110;

        /// <summary>
        /// Gets the network identifier byte.
        /// </summary>
        /// <value>
        /// The network identifier byte.
        /// </value>
        private byte NetworkIdByte => PacketBytes[0];

        /// <summary>
        /// Gets the ttl byte.
        /// </summary>
        /// <value>
        /// The ttl byte.
        /// </value>
        private byte TTLByte => PacketBytes[1];

        /// <summary>
        /// Gets the sequence bytes.
        /// </summary>
        /// <value>
        /// The sequence bytes.
        /// </value>
        private byte[] SequenceBytes => GetBytes(SequenceNumberLocation, SequenceNumberLength);

        /// <summary>
        /// Increments the sequence number.
        /// </summary>
        /// <param name="newGlobalSequenceNumber">The new global sequence number.</param>
        public void IncrementSequenceNumber(out int newGlobalSequenceNumber)
        {
            // Reads the current sequence number from bytes 2 to 4 and writes the incremented value
            // back to the same three bytes.
            newGlobalSequenceNumber = SecurityProtocolHelper.IncrementSequence(this.SequenceNumber, 0x1);
            byte[] seqBytes = SecurityProtocolHelper.GetSequenceBytes(newGlobalSequenceNumber);

            // Only the plaintext header changes, so GetSecureNetworkPdu must be called again to
            // get matching ciphertext.
            this.PacketBytes[2] = seqBytes[0];
            this.PacketBytes[3] = seqBytes[1];
            this.PacketBytes[4] = seqBytes[2];
        }

        #region Public Enumerators
        /// <summary>
        /// The control or access message type
        /// </summary>
        public ControlMessageType NetworkControl
        {
            get
            {
                // The CTL flag shares the TTL byte as its top bit; 0x85 means a control message
                // with TTL 5.
                if ((TTLByte & MostSignificantBitValue) != 0)
                {
                    return ControlMessageType.ControlMessage;
                }
                else
                {
                    // A clear top bit selects the access form, which uses the 4-byte MIC.
                    return ControlMessageType.AccessMessage;
                }
            }
        }

        /// <summary>
        /// Which Iv index bit
        /// Defines whether the IV current or updated (next transmission)
        /// Update in progress indicates that this Network PDU was encrypted with the IVindex + 1
        /// </summary>
        public IVIndexType IvIndexOperation { get; private set; }

        /// <summary>
        /// To support having separate IV index values for the Proxy and the Network PDUs to be independently updated in time.
        /// </summary>
        /// <value>
        /// The network identifier.
        /// </value>
        public int NetworkId => NetworkIdByte & ~MostSignificantBitValue;

        /// <summary>
        /// Gets the time to live.
        /// </summary>
        /// <value>
        /// The time to live.
        /// Value is the remaining number of hops.0x00 = Not to be relayed
        /// </value>
        public int TimeToLive => TTLByte & ~MostSignificantBitValue;

        /// <summary>
        /// Gets the sequence number.
        /// </summary>
        /// <value>
        /// The sequence number.
        /// </value>
        public int SequenceNumber => (int)BitHelper.BytesToUInt32(GetBytes(SequenceNumberLocation, SequenceNumberLength));

        /// <summary>
        /// Unicast Address of the element that is the source of the message.
        /// </summary>
        /// <value>
        /// The source.
        /// </value>
        public Address Source => new Address(GetBytes(SourceAddressLocation, SourceAddressLength));

        /// <summary>
        /// Unicast Address, Group Address or Virtual Address of the element(s) that are the destination(s) of the message.Only the Default TTL state may be used.
        /// </summary>
        /// <value>
        /// The destination.
        /// </value>
        public Address Destination => new Address(GetBytes(DestinationAddressLocation, SourceAddressLength));

        /// <summary>
        /// Gets the transport PDU.
        /// </summary>
        /// <value>
        /// The transport PDU.
        /// </value>
        public LowerTransportPdu TransportPdu => new LowerTransportPdu(GetBytes(TransportPduLocation, (PacketBytes.Count() - TransportPduLocation)), NetworkControl);
        #endregion

        #region Construction Methods
        /// <summary>
        /// Outbound Proxy PDU Constructor.
        /// The TTL is ZERO so this Pdu will not be re-transmitted
        ///</summary>
        /// <param name="networkKey">The network encryption key.</param>
        /// <param name="iVIndex">Index of the iv.</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="source">The source.</param>
        /// <param name="proxyPdu">The proxy pdu.</param>
        public NetworkPdu(byte[] networkKey, byte[] iVIndex, int sequenceNumber, Address source, 
                          ProxyConfigurationPdu proxyPdu)
            : this(networkKey, iVIndex, ControlMessageType.ControlMessage, 0x0, sequenceNumber, source, Address.UnassignedAddress, proxyPdu.GetBytes())
        {
        }

        /// <summary>
        /// Sent from the transport layer only, no other layers should produce this usage
        ///  Initializes a new instance of the <see cref="NetworkPdu" /> class.
        /// </summary>
        /// <param name="networkKey">The network encryption key.</param>
        /// <param name="iVIndex">Index of the iv.</param>
        /// <param name="timeToLive">The time to live.</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="segmentationAcknosledgementPdu">The segmentation acknosledgement pdu.</param>
        public NetworkPdu(byte[] networkKey, byte[] iVIndex, int timeToLive, int sequenceNumber, Address source, 
                          Address destination, SegmentAcknowledgementPdu segmentationAcknosledgementPdu)
            : this(networkKey, iVIndex, ControlMessageType.ControlMessage, timeToLive, sequenceNumber, source, 
                   destination, segmentationAcknosledgementPdu.GetBytes())
        {
        }

        /// <summary>
        /// Used to construct outbound Network PDUs
        ///  Initializes a new instance of the <see cref="NetworkPdu" /> class.
        /// </summary>
        /// <param name="networkKey">The network encryption key.</param>
        /// <param name="iVIndex">Index of the iv.</param>
        /// <param name="controlMessageIndication">The control message indication value.</param>
        /// <param name="timeToLive">The time to live.</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="segment">The segment.</param>
        /// <exception cref="System.ArgumentException"></exception>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        /// <exception cref="System.ArgumentNullException">
        /// </exception>
        public NetworkPdu(byte[] networkKey, byte[] iVIndex, ControlMessageType controlMessageIndication, 
                          int timeToLive, int sequenceNumber, Address source, Address destination, byte[] segment)
        {
            // Sequence 0 is rejected, and the upper limit is the largest 24-bit value because the
            // field is three bytes.
            sequenceNumber.ValidateNumberForOutOfRange("sequenceNumber", 0x1, 0xFFFFFF);
            // TTL must stay within 7 bits so it cannot collide with the CTL flag ORed into the
            // same byte.
            timeToLive.ValidateNumberForOutOfRange("timeToLive", 0x0, MaximumTimeToLive);
            // The IV index is used as 4 raw bytes in both the nonce and the PECB input.
            iVIndex.ValidateForOutOfRange("iVIndex", IvIndexLength);

            (byte[] NetworkEncryptionKey, byte[] PrivacyKey, int NetworkId) networkKeys = SecurityProtocolHelper.Mesh_K2(networkKey, new byte[] { 0x0 });

            // Only the derived keys are kept; the raw network key is not stored on the instance.
            this.EncryptionKey = networkKeys.NetworkEncryptionKey;
            this.PrivacyKey = networkKeys.PrivacyKey;
            this.IvIndex = iVIndex;

            // Keep only the least significant bit of the IV Index
            int ivIndexLeftPart = iVIndex[3];
            // Keeps only bit 0 of the last IV index byte; for example, 0x13 becomes 1.
            ivIndexLeftPart &= ~allButLeastSignificantBit;
            // This cast yields 0 or 1, while the enum defines 0x00 and 0x80, so an odd IV index
            // gives an unnamed value.
            this.IvIndexOperation = (IVIndexType)(byte)ivIndexLeftPart;

            // Pack a left shifted one and the 7 bit Network ID
            PacketBytes.Add(Convert.ToByte((ivIndexLeftPart << MostSignificantBitLocation) | networkKeys.NetworkId));
            // The CTL flag value 0x80 or 0x00 is ORed with the 7-bit TTL.
            PacketBytes.Add(Convert.ToByte((byte)controlMessageIndication | timeToLive));
            // Header order must stay NID, CTL/TTL, SEQ, SRC, DST, transport, because the fixed
            // offsets above index into it.
            PacketBytes.AddRange(SecurityProtocolHelper.GetSequenceBytes(sequenceNumber));
            PacketBytes.AddRange(source.ToBytes());
            PacketBytes.AddRange(destination.ToBytes());
            PacketBytes.AddRange(segment);
        }

        /// <summary>
        /// Used to deobfuscate and deciper inbound network PDUs
        ///  Initializes a new instance of the <see cref="NetworkPdu" /> class.
        /// </summary>
        /// <param name="networkKey">The network encryption key.</param>
        /// <param name="iVIndex">Index of the iv.</param>
        /// <param name="encryptedPayload">The encrypted payload.</param>
        /// <param name="pduType">Type of the pdu.</param>
        /// <exception cref="System.ArgumentNullException">encryptedPayload</exception>
        public NetworkPdu(byte[] networkKey, byte[] iVIndex, byte[] encryptedPayload, PduType pduType)
        {
            byte[] privacyNonce = null;

            (byte[] NetworkEncryptionKey, byte[] PrivacyKey, int NetworkId) networkKeys = SecurityProtocolHelper.Mesh_K2(networkKey, new byte[] { 0x0 });

            this.EncryptionKey = networkKeys.NetworkEncryptionKey;
            this.PrivacyKey = networkKeys.PrivacyKey;
            this.IvIndex = iVIndex;

            // The PECB comes from the ciphertext that starts at byte 7, the same seven bytes the
            // sender used, so it can be computed before the header is decoded.
            byte[] pecb = GetPECB(networkKeys.PrivacyKey, iVIndex, encryptedPayload.Skip(PrivacyRandomLength).ToArray());

            // Six header bytes follow the clear first byte: CTL/TTL, SEQ and SRC.
            IEnumerable<byte> pduHeaderToObfuscate = encryptedPayload.Skip(0x1).Take(HeaderLength);

            List<byte> deObfuscatedPdu = new List<byte>();

            deObfuscatedPdu.Add(encryptedPayload[IvIndex_NetworkId_Location]);
            deObfuscatedPdu.AddRange(SecurityProtocolHelper.XorArrays(pduHeaderToObfuscate.ToArray(), pecb));

            // The header must be in PacketBytes before the nonce is built, because the nonce reads
            // TTL, SEQ and SRC from it.
            PacketBytes.AddRange(deObfuscatedPdu);

            // MIC length varies with 32-bit MIC for access messages, and a longer 64-bit MIC for control messages
            SecurityProtocolHelper.MacSize newMicSize = NetworkControl == 0x00 ? SecurityProtocolHelper.MacSize.FourBytes : SecurityProtocolHelper.MacSize.EightBytes;

            // The Network Nonce will differ depending on whether its for the Proxy Pdu or the Network Pdu
            if (pduType == PduType.Network)
            {
                // The network nonce includes the CTL/TTL byte, while the proxy nonce zeroes it.
                privacyNonce = GetNetworkNonce(PduType.Network, iVIndex);
            }
            else
            {
                privacyNonce = GetNetworkNonce(PduType.Proxy, iVIndex);
            }

            // The decrypted output is destination plus transport PDU, which follows the header at
            // offset 7 to rebuild the plaintext layout.
            byte[] decryptedPayload = SecurityProtocolHelper.Aes128CcmDecrypt(networkKeys.NetworkEncryptionKey, privacyNonce, encryptedPayload.Skip(0x7).ToArray(), newMicSize);

            PacketBytes.AddRange(decryptedPayload);
        }
        #endregion

        #region Generation Methods
        /// <summary>
        /// Returns the encapsulated message in an Encrypted PDU ready for transmission
        /// </summary>
        /// <param name="pduType">Type of the pdu.</param>
        /// <returns></returns>
        public byte[] GetSecureNetworkPdu(PduType pduType)
        {
            byte[] privacyNonce;

            // Taken from byte 9 onward, so it excludes the destination added separately just
            // below.
            LowerTransportPdu transportPdu = this.TransportPdu;

            List<byte> secureNetworkPdu = new List<byte>();

            List<byte> securityReadyPdu = new List<byte>();

            securityReadyPdu.AddRange(Destination.ToBytes());
            securityReadyPdu.AddRange(transportPdu);

            if (pduType == PduType.Network)
            {
                privacyNonce = GetNetworkNonce(PduType.Network, IvIndex);
            }
            else
            {
                privacyNonce = GetNetworkNonce(PduType.Proxy, IvIndex);
            }

            // MIC length varies with 32-bit MIC for access messages, and a longer 64-bit MIC for control messages
            SecurityProtocolHelper.MacSize newMicSize = NetworkControl == 0x00 ? SecurityProtocolHelper.MacSize.FourBytes : SecurityProtocolHelper.MacSize.EightBytes;

            // Encrypt the destination + lower transport pdu with the network encryption key and nonce, adding the message integrity check
            byte[] encryptedPayload = SecurityProtocolHelper.Aes128CcmEncrypt(EncryptionKey, privacyNonce, securityReadyPdu.ToArray(), newMicSize);

            byte[] pecb = GetPECB(PrivacyKey, IvIndex, encryptedPayload);

            // Obfuscate the header by XORing the plaintext header against the top chunk of the PECB
            byte[] obfuscatedHeader = SecurityProtocolHelper.XorArrays(this.PacketBytes.GetRange(0x1, HeaderLength).ToArray(), pecb);

            // Byte 0 stays in the clear so a receiver can pick the network key and IV parity.
            secureNetworkPdu.Add(this.PacketBytes[0]);
            secureNetworkPdu.AddRange(obfuscatedHeader);
            secureNetworkPdu.AddRange(encryptedPayload);

            return secureNetworkPdu.ToArray();
        }
        #endregion

        #region Crypto
        /// <summary>
        /// Derives the Privacy-Enhanced Clear Text material
        /// </summary>
        /// <param name="privacyKey">The privacy key.</param>
        /// <param name="iVIndex">Index of the i v.</param>
        /// <param name="encryptedTransportMessage">The encrypted transport message.</param>
        /// <returns></returns>
        private static byte[] GetPECB(byte[] privacyKey, byte[] iVIndex, byte[] encryptedTransportMessage)
        {
            // The PECB input is 16 bytes: five zeros, a 4-byte IV index, and seven ciphertext
            // bytes.
            byte[] fiveZeroOctets = new byte[5];

            List<byte> fxor = new List<byte>();

            // The ciphertext must be at least 7 bytes, or the block is short and ECB encryption of
            // a single block fails.
            IEnumerable<byte> encryptedTransportPduFirstSevenOctets = encryptedTransportMessage.Take(PrivacyRandomLength);

            fxor.AddRange(fiveZeroOctets);
            fxor.AddRange(iVIndex);
            fxor.AddRange(encryptedTransportPduFirstSevenOctets);

            return SecurityProtocolHelper.Aes128EcbEncrypt(privacyKey, fxor.ToArray());
        }
        /// <summary>
        /// Each received encrypted message is decrypted using a unique 13 octet Nonce that comprises a single concatenated block of the following fields:
        /// </summary>
        /// <param name="pduType">Type of the pdu.</param>
        /// <param name="ivIndex">Index of the iv.</param>
        /// <returns></returns>
        private byte[] GetNetworkNonce(PduType pduType, byte[] ivIndex)
        {
            // The first nonce byte is 0x00 for network and 0x03 for proxy; the second is CTL/TTL
            // only for network.
            List<byte> nonce = new List<byte>() { (byte)(pduType == PduType.Network ? 0x00 : 0x03) };
            nonce.Add((byte)(pduType == PduType.Network ? TTLByte : 0x00));
            nonce.AddRange(SequenceBytes);
            nonce.AddRange(Source.ToBytes());
            // Nonce length is 1+1+3+2+2+4, which gives 13 bytes.
            nonce.AddRange(NoncePadding);
            nonce.AddRange(ivIndex);

            return nonce.ToArray();
        }
        #endregion

        #region Miscellaneous Items
        /// <summary>
        ///  2 octets set to 0x0000 for padding
        /// </summary>
        private readonly byte[] NoncePadding = new byte[2];

        /// <summary>
        /// The values line up with the top bit of the CTL/TTL byte, so they can be ORed straight
        /// in.
        /// </summary>
        public enum ControlMessageType : byte
        {
            /// <summary>
            /// Access message
            /// </summary>
            AccessMessage = 0x0,
            /// <summary>
            /// Control message
            /// </summary>
            ControlMessage = 0x80
        }

        /// <summary>
        /// NetworkPdu assigns this property the raw IV index bit, 0 or 1, not these 0x80-based
        /// values.
        /// </summary>
        public enum IVIndexType : byte 
        {
            /// <summary>
            /// Normal IV operation
            /// </summary>
            NormalOperation = 0x00,
            /// <summary>
            /// Update IV Index
            /// </summary>
            UpdateIVIndex = 0x80
        }
        #endregion
    }
}
