using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils;
using ZalviRen.Utils.Collections;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Helpers;

namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// A manager to manage/build lower transport pdus from a full dataset
    /// </summary>
    public class LowerTransportPduManager
    {
        /// <summary>
        /// Indicates the most significant bit is on
        /// </summary>
        private const int MostSignificantBitValue = 128;

        /// <summary>
        /// The maximum length of one segment in bytes
        /// </summary>
        private const int SegmentLength = 12;

        /// <summary>
        /// Gets the MAC size.
        /// </summary>
        /// <value>
        /// The MAC size.
        /// </value>
        public SecurityProtocolHelper.MacSize MacSize { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is a segmented message.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is segmented; otherwise, <c>false</c>.
        /// </value>
        public bool IsSegmented { get; private set; }

        /// <summary>
        /// Gets the type of the message.
        /// </summary>
        /// <value>
        /// The type of the message.
        /// </value>
        public NetworkPdu.ControlMessageType MessageType { get; private set; }

        /// <summary>
        /// Gets the upper transport PDU bytes.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="key">The key.</param>
        /// <param name="ivIndex">The iv index.</param>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="transportPdus">The lower transport PDUs.</param>
        /// <returns></returns>
        public static byte[] GetUpperTransportPduBytes(Address source, Address destination, int sequenceNumber,
            byte[] key, byte[] ivIndex,
            NetworkPdu.ControlMessageType messageType, List<LowerTransportPdu> transportPdus)
        {
            // The first segment decides the segmentation, key type and MIC size for the whole set,
            // so the list must not be empty and must be in segment order.
            var isLowerSegmented = transportPdus[0].IsSegmented;
            var isApplicationKey = transportPdus[0].IsApplicationKey;
            var encryptedPayloadList = new List<byte>();
            var sequenceBytes = SecurityProtocolHelper.GetSequenceBytes(sequenceNumber);
            // Only segmented access messages can use the 8-byte MIC. Everything else is decrypted
            // with a 4-byte MIC.
            var micSize = messageType == NetworkPdu.ControlMessageType.AccessMessage & isLowerSegmented
                              ? transportPdus[0].MicSize
                              : SecurityProtocolHelper.MacSize.ThirtyTwoBits;

            // Payloads are joined in list order, so segments must already be sorted by offset
            // before decryption.
            foreach (var p in transportPdus)
            {
                encryptedPayloadList.AddRange(p.Payload);
            }
            // The nonce has to be built the same way it was when encrypting, or CCM authentication
            // fails.
            var ccmNonce = GetApplicationOrDeviceNonce(isLowerSegmented, isApplicationKey, source.ToBytes(),
                                                     destination.ToBytes(), sequenceBytes, ivIndex, messageType,
                                                     micSize);
            return SecurityProtocolHelper.Aes128CcmDecrypt(key, ccmNonce, encryptedPayloadList.ToArray(), micSize);
        }

        /// <summary>
        /// Gets or sets the segments.
        /// </summary>
        /// <value>
        /// The segments.
        /// </value>
        public List<LowerTransportPdu> Segments { get; private set; } = new List<LowerTransportPdu>();

        /// <summary>
        /// Initializes a new instance of the <see cref="LowerTransportPduManager"/> class.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="key">The key.</param>
        /// <param name="isApplicationKey">if set to <c>true</c> [is application key] is using an application key.</param>
        /// <param name="ivIndex">Index of the iv.</param>
        /// <param name="upperTransportPdu">The upper transport pdu.</param>
        public LowerTransportPduManager(Address source, Address destination,
            int sequenceNumber, byte[] key, bool isApplicationKey, byte[] ivIndex, AccessPdu upperTransportPdu)
        {
            const NetworkPdu.ControlMessageType messageType = NetworkPdu.ControlMessageType.AccessMessage;
            var sequenceBytes = SecurityProtocolHelper.GetSequenceBytes(sequenceNumber);

            // The AID is derived from the key only for application keys. Device-key messages put 0
            // here.
            var aid = (byte)(!isApplicationKey ? 0 : SecurityProtocolHelper.Mesh_K4(key));

            // The lambda passes the MessageType property, which is never assigned in this
            // constructor, not the local messageType.
            var getPdu = new System.Func<bool, byte[]>(segmented =>
            {
                var micSize = SecurityProtocolHelper.MacSize.ThirtyTwoBits;
                var ccmNonce = GetApplicationOrDeviceNonce(segmented, isApplicationKey, source.ToBytes(),
                                                            destination.ToBytes(), sequenceBytes, ivIndex, MessageType,
                                                            micSize);
                return SecurityProtocolHelper.Aes128CcmEncrypt(key, ccmNonce, upperTransportPdu.ToArray(), micSize);
            });

            // Both variants use a 4-byte MIC, so the two ciphertexts differ only if the nonce
            // depends on the flag. With a 4-byte MIC it does not, so both have equal length.
            var unsegmentedPdu = getPdu(true);
            var segmentedPdu = getPdu(false);

            // Ciphertext is split into 12-byte chunks. For example, a 20-byte ciphertext gives a
            // 12-byte and an 8-byte chunk.
            var unsegmentedPduPackets = unsegmentedPdu.Chunk(SegmentLength, 0, -1).ToArray();
            var segmentedPduPackets = segmentedPdu.Chunk(SegmentLength, 0, -1).ToArray();

            // A message becomes segmented only when it needs more than one 12-byte chunk. A
            // ciphertext of 12 bytes or fewer is sent as a single unsegmented packet.
            var isSegmentedMessage = segmentedPduPackets.Count() > 1;
            // A segmented message takes its chunks from the ciphertext built with the flag true,
            // and a single packet takes them from the one built with false. The variable names are
            // reversed relative to this.
            var segments = isSegmentedMessage ? unsegmentedPduPackets : segmentedPduPackets;
            var totalSegments = segments.Count();
            // Every segment shares the sequence number, so all carry the same SeqZero and nonce.
            for (var currentSegment = 0; currentSegment < totalSegments; currentSegment++)
            {
                var segment = new LowerTransportPdu(isSegmentedMessage, sequenceNumber, isApplicationKey,
                                                   currentSegment, totalSegments, segments[currentSegment],
                                                   (byte)aid, messageType);
                Segments.Add(segment);
            }
        }

        /// <summary>
        /// Builds a nonce to use for encrypting the message
        /// </summary>
        /// <param name="isSegmented">if set to <c>true</c> [is segmented].</param>
        /// <param name="isApplicationKey">if set to <c>true</c> [is application key].</param>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="ivIndex">Index of the iv.</param>
        /// <param name="networkControl">The network control.</param>
        /// <param name="micSize">Size of the mic.</param>
        /// <returns></returns>
        private static byte[] GetApplicationOrDeviceNonce(bool isSegmented, bool isApplicationKey, byte[] source,
            byte[] destination, byte[] sequenceNumber,
            byte[] ivIndex, NetworkPdu.ControlMessageType networkControl,
            SecurityProtocolHelper.MacSize micSize = SecurityProtocolHelper.MacSize.ThirtyTwoBits)
        {
            var arrayList = new List<byte>();

            // The first nonce byte is 1 for an application key and 2 for a device key.
            if (isApplicationKey)
            {
                arrayList.Add(1);
            }
            else
            {
                arrayList.Add(2);
            }

            // The second byte has its top bit set only for a segmented message with an
            // 8-byte MIC, for both application and device keys.
            if (isSegmented && micSize == SecurityProtocolHelper.MacSize.SixtyFourBits)
            {
                arrayList.Add(MostSignificantBitValue);
            }
            else
            {
                arrayList.Add(0);
            }

            // The field order is fixed: sequence, source, destination, then IV index. The nonce
            // length depends on the byte arrays the caller supplies.
            arrayList.AddRange(sequenceNumber);
            arrayList.AddRange(source);
            arrayList.AddRange(destination);
            arrayList.AddRange(ivIndex);

            return arrayList.ToArray();
        }
    }
}
