using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Helpers;

namespace ZalviRen.WRC.Core
{
    /// <summary>
    ///     A Lower Transport Pdu
    /// </summary>
    public class LowerTransportPdu : BaseImmutablePdu
    {
        /// <summary>
        /// The segment flag bit position in a byte array
        /// </summary>
        private const int IsSegmentedLocation = 0;

        /// <summary>
        /// The MIC size flag bit position in a byte array
        /// </summary>
        private const int SzMicLocation = 1;

        /// <summary>
        /// The access segment flag bit position in a byte array
        /// </summary>
        private const int AccessSegmentFlagLocation = 31;

        /// <summary>
        /// The access segmented application flag bit position in a byte array
        /// </summary>
        private const int AccessSegmentedApplicationFlagLocation = 30;

        /// <summary>
        /// The access un-segmented application flag bit position in a byte array
        /// </summary>
        private const int AccessUnSegmentedApplicationFlagLocation = 6;

        /// <summary>
        /// The access segmented application identifier the first bit position in a byte array
        /// </summary>
        private const int AccessSegmentedApplicationIdentifierLocation = 24;

        /// <summary>
        /// The access un-segmented application identifier the first bit position in a byte array
        /// </summary>
        private const int AccessUnSegmentedApplicationIdentifierLocation = 0;

        /// <summary>
        /// The access segmented operation Code location starting bit position in byte array
        /// </summary>
        private const int ControlSegmentedOpCodeLocation = 24;

        /// <summary>
        /// The access un-segmented operation Code location starting bit position in a byte array
        /// </summary>
        private const int ControlUnSegmentedOpCodeLocation = 0;

        /// <summary>
        /// The current segment location starting bit position in byte array
        /// </summary>
        private const int CurrentSegmentLocation = 5;

        /// <summary>
        /// Indicates the most significant bit is on
        /// </summary>
        private const int MostSignificantBitValue = 128;

        /// <summary>
        /// Indicates if the application flag is set bit position in a byte array
        /// </summary>
        private const int ApplicationFlagBitPosition = 64;
        
        /// <summary>
        /// Indicates the segment header length
        /// </summary>
        private const int SegmentHeaderLength = 4;

        /// <summary>
        /// Used to parse out segment offset number from a header in a byte array
        /// </summary>
        private const int SegmentOffsetClearBits = 64543;

        /// <summary>
        /// Used to parse out segment total number from a header in a byte array
        /// </summary>
        private const int SegmentTotalClearBits = 65504;

        /// <summary>
        /// Used to parse out the sequence zero in a segmented header in a byte array
        /// </summary>
        private const int SeqZeroClearBits = 57344;

        /// <summary>
        /// Used to parse out the sequence zero in a segmented header from a byte array
        /// </summary>
        private const int SeqZeroClearBitsForBytes = 32771;

        /// <summary>
        /// The sequence zero bit position in a byte array
        /// </summary>
        private const int SeqZeroLocation = 10;

        /// <summary>
        /// The szmic flag bit position in a byte array
        /// </summary>
        private const int SzmicFlagLocation = 23;

        /// <summary>
        /// The total segment location starting bit position in the byte array
        /// </summary>
        private const int TotalSegmentLocation = 0;

        /// <summary>
        /// Indicates the unsegmented header length
        /// </summary>
        private const int UnsegmentHeaderLength = 1;

        /// <summary>
        /// The control message operation code
        /// </summary>
        private byte _controlOpCode;

        /// <summary>
        /// The segment header bits holding the segment offset and total
        /// </summary>
        private int _segmentNumber;

        /// <summary>
        /// Gets the type of the message.
        /// </summary>
        /// <value>
        /// The type of the message.
        /// </value>
        public NetworkPdu.ControlMessageType MessageType { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is segmented message.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is segmented message; otherwise, <c>false</c>.
        /// </value>
        public bool IsSegmented => (PacketBytes[0] & MostSignificantBitValue) > 0;

        /// <summary>
        /// Gets a value indicating whether this instance is application key type.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is application key; otherwise, <c>false</c> if it is device key.
        /// </value>
        public bool IsApplicationKey
        {
            get
            {
                // Control messages never carry an application key flag, so the bit at 0x40 is
                // ignored for them.
                if (MessageType != NetworkPdu.ControlMessageType.AccessMessage)
                {
                    return false;
                }

                // Bit 6 of the first byte is the application flag in both segmented and
                // unsegmented headers.
                return (PacketBytes[0] & ApplicationFlagBitPosition) > 0;
            }
        }

        /// <summary>
        /// Gets the current segment.
        /// </summary>
        /// <value>
        /// The current segment.
        /// </value>
        public int CurrentSegment => (_segmentNumber & ~SegmentOffsetClearBits) >> CurrentSegmentLocation;

        /// <summary>
        /// Gets the total segments.
        /// </summary>
        /// <value>
        /// The total segments.
        /// </value>
        public int TotalSegments => _segmentNumber & ~SegmentTotalClearBits;

        /// <summary>
        /// Gets the size of the message integrity check for cipher text.
        /// </summary>
        /// <value>
        /// The size of the Mic.
        /// </value>
        public SecurityProtocolHelper.MacSize MicSize
        {
            get
            {
                // The top bit of the second byte selects the MIC length. It is clear for a 4-byte
                // MIC and set for an 8-byte one, and it is only meaningful on segmented packets.
                if ((PacketBytes[1] & MostSignificantBitValue) == 0)
                {
                    return SecurityProtocolHelper.MacSize.ThirtyTwoBits;
                }
                return SecurityProtocolHelper.MacSize.SixtyFourBits;
            }
        }

        /// <summary>
        /// Gets the sequence zero bytes.
        /// </summary>
        /// <value>
        /// The sequence zero bytes.
        /// </value>
        public byte[] SeqZeroBytes => BitConverter.GetBytes((int) BitHelper.BytesToUInt32(GetBytes(1, 2)) & ~SeqZeroClearBitsForBytes).Take(2).Reverse().ToArray();

        /// <summary>
        /// Gets the payload.
        /// </summary>
        /// <value>
        /// The payload.
        /// </value>
        public byte[] Payload
        {
            get
            {
                // Segmented packets carry a 4-byte header and unsegmented ones a 1-byte header.
                // Everything after the header is encrypted payload, including the MIC bytes.
                var skipCount = IsSegmented ? SegmentHeaderLength : UnsegmentHeaderLength;
                return GetBytes().Skip(skipCount).ToArray();
            }
        }

        /// <summary>
        /// Use when constructing a lower transport pdu from byte array
        /// </summary>
        /// <param name="transportPdu">The transport PDU.</param>
        /// <param name="messageType">The message type.</param>
        public LowerTransportPdu(byte[] transportPdu, NetworkPdu.ControlMessageType messageType)
        {
            MessageType = messageType;
            PacketBytes.AddRange(transportPdu);
            // Bytes 2 and 3 hold the segment offset in bits 5-9 and the last segment index in bits
            // 0-4. Unsegmented packets read as segment 0 of 0.
            _segmentNumber = IsSegmented
                ? Convert.ToInt32(BitHelper.BytesToUInt32(GetBytes(2, 2)))
                : 0;
        }

        /// <summary>
        /// Use when making a lower transport pdu from individual values
        /// </summary>
        /// <param name="isSegmented">if set to <c>true</c> [is segmented].</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="isApplicationKey">if set to <c>true</c> [is application key].</param>
        /// <param name="currentSegment">The current segment.</param>
        /// <param name="totalSegments">The total segments.</param>
        /// <param name="encryptedTransportPdu">The encrypted transport PDU.</param>
        /// <param name="messageType">The control message type.</param>
        /// <param name="aID">The AID.</param>
        public LowerTransportPdu(bool isSegmented, int sequenceNumber, bool isApplicationKey, int currentSegment,
            int totalSegments, byte[] encryptedTransportPdu, byte aID, NetworkPdu.ControlMessageType messageType)
        {
            MessageType = messageType;
            // The sequence number is converted to bytes here so the segmented header can derive
            // SeqZero from its low two bytes.
            var sequence = SecurityProtocolHelper.GetSequenceBytes(sequenceNumber);
            // totalSegments is reduced by one because the header stores the index of the last
            // segment, not the count. For example, 3 segments are written as 2.
            PacketBytes.AddRange(GetLowerTransportPduHeader(isSegmented, isApplicationKey, aID, sequence, currentSegment,
                                                        totalSegments - 1).Concat(encryptedTransportPdu).ToArray());
        }
        
        /// <summary>
        /// Gets the lower transport PDU header.
        /// </summary>
        /// <param name="isSegmented">if set to <c>true</c> [is segmented].</param>
        /// <param name="isApplicationKey">if set to <c>true</c> [is application key].</param>
        /// <param name="applicationKeyIdentifier">The application key.</param>
        /// <param name="sequence">The sequence.</param>
        /// <param name="currentSegmentOffset">The current segment number.</param>
        /// <param name="totalSegmentCount">The total segment count.</param>
        /// <returns></returns>
        private byte[] GetLowerTransportPduHeader(bool isSegmented, bool isApplicationKey,
            byte applicationKeyIdentifier, byte[] sequence, int currentSegmentOffset, int totalSegmentCount)
        {
            int bin = 0;
            if (isSegmented)
            {
                // int.MinValue sets bit 31, which is the SEG flag in the top bit of the first
                // header byte.
                bin |= int.MinValue;

                if (isApplicationKey && MessageType == NetworkPdu.ControlMessageType.AccessMessage)
                {
                    bin |= 1 << AccessSegmentedApplicationFlagLocation;
                    // The AID occupies bits 24-29, so it must fit in 6 bits or it spills into the
                    // flag bits.
                    bin |= applicationKeyIdentifier << AccessSegmentedApplicationIdentifierLocation;
                }
                if (MessageType == NetworkPdu.ControlMessageType.ControlMessage)
                {
                    // _controlOpCode is only ever 0 in the code shown, so this adds no bits.
                    bin |= _controlOpCode << ControlSegmentedOpCodeLocation;
                }
                // SeqZero is taken from the last two of the sequence bytes. Clearing the top three
                // bits keeps the low 13 bits, which are placed at bits 10-22.
                var seqZero = (int)BitHelper.BytesToUInt32(sequence.Skip(1).ToArray()); 
                seqZero &= ~SeqZeroClearBits;
                bin |= seqZero << SeqZeroLocation;
                // The segment offset goes in bits 5-9 and the last segment index in bits 0-4.
                // Values above 31 would overlap neighbouring fields.
                bin |= currentSegmentOffset << CurrentSegmentLocation;
                bin |= totalSegmentCount;
            }
            else
            {
                if (isApplicationKey && MessageType == NetworkPdu.ControlMessageType.AccessMessage)
                {
                    bin |= 1 << AccessUnSegmentedApplicationFlagLocation;
                    bin |= applicationKeyIdentifier;
                }
                else if (MessageType == NetworkPdu.ControlMessageType.ControlMessage)
                {
                    // The opcode occupies the low bits of the single header byte.
                    bin |= _controlOpCode << ControlUnSegmentedOpCodeLocation;
                }
            }

            // The header size is chosen by value. Anything up to 0xFF becomes a single byte and
            // anything else becomes 4 bytes. A segmented header always has bit 31 set, which makes
            // it negative and always 4 bytes.
            return BitHelper.HexToBytes(bin.ToString(bin <= 0xFF ? "X2" : "X8"));
        }
    }
}
