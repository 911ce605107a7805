namespace ZalviRen.WRC.Core
{
    using ZalviRen.Utils.Bits;
    using ZalviRen.Utils.Validation;
    using System;
    using System.Linq;

    /// <summary>
    /// This is an abstract segment acknowledgement class that should be sent by a node for each of the respective shared keys if the flag has been set and the destination address has been resolved
    /// </summary>
    public class SegmentAcknowledgementPdu : BaseImmutablePdu
    {
        /// <summary>
        /// The maximum size of the ack sequence size
        /// </summary>
        private const UInt32 MaximumAckSequenceSize = 0xFFFFFFFF;
        /// <summary>
        /// The SEG and opcode value.
        /// </summary>
        private const byte SegAndOpcode = 0x0;
        /// <summary>
        /// The ack pdu length
        /// </summary>
        private const byte AckPduLength = 0x7;
        /// <summary>
        /// The sequence zero clear bits
        /// </summary>
        private const Int32 SeqZeroClearBitsForBytes = 0b_1000_0000_0000_0011;

        /// <summary>
        /// Determines whether the specified payload is ack PDU.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <returns></returns>
        public static bool GetIsAckPdu(byte[] payload)
        {
            // An acknowledgement is recognised only by its exact 7-byte length and a zero first
            // byte.
            bool retVal = false;

            if (payload != null)
            {
                if (payload.Length == 0x7)
                {
                    if (payload[0] == 0x0)
                    {
                        retVal = true;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Segments the block number.
        /// </summary>
        /// <returns></returns>
        public uint SegmentBlockNumber()
        {
            // Bytes 3 to 6 hold the 32-bit block-ack bitfield, one bit per received segment.
            return BitHelper.BytesToUInt32(GetBytes(3, 4));
        }

        /// <summary>
        /// Gets the sequence zero bytes.
        /// </summary>
        /// <value>
        /// The sequence zero bytes.
        /// </value>
        public byte[] SeqZeroBytes => BitConverter.GetBytes((int)BitHelper.BytesToUInt32(GetBytes(1, 2)) & ~SeqZeroClearBitsForBytes).Take(2).Reverse().ToArray();

        /// <summary>
        /// Construction
        ///  Initializes a new instance of the <see cref="SegmentAcknowledgementPdu"/> class.
        /// </summary>
        /// <param name="seqZeroBytes">The sequence zero bytes.</param>
        /// <param name="currentSegmentNumber">The current segment number sequence number.</param>
        public SegmentAcknowledgementPdu(byte[] seqZeroBytes, UInt32 currentSegmentNumber)
        {    
            // Layout is one zero opcode byte, 2 SeqZero bytes and 4 block-ack bytes, giving 7
            // bytes in all.
            this.PacketBytes.Add(SegAndOpcode);
            this.PacketBytes.AddRange(seqZeroBytes);
            // Reverse gives big-endian order only on a little-endian host.
            this.PacketBytes.AddRange(BitConverter.GetBytes(currentSegmentNumber).Reverse());
        }

        /// <summary>
        /// Returns this instance into an ack pdu.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public SegmentAcknowledgementPdu(byte[] payload)
        {
            // Only the maximum length is checked, so a shorter payload is accepted and
            // SegmentBlockNumber may read fewer bytes.
            payload.ValidateForMaximumLength("payload", AckPduLength);

            PacketBytes.AddRange(payload);
        }

        /// <summary>
        /// Gets the segment block number, with one bit set for the first segment and for each segment up to the given offset.
        /// </summary>
        /// <param name="segmentOffsetNumber">The segment offset number.</param>
        /// <returns></returns>
        public static UInt32 GetSegmentBlockNumber(int segmentOffsetNumber)
        {
            UInt32 retVal = 0x1;

            // The loop sets bits 0 through the offset; for example, offset 2 gives 0b111, which is
            // 7.
            for (int i = 0; i < segmentOffsetNumber; i++)
            {
                retVal = SegmentAcknowledgementPdu.IncrementSegmentBlockNumber(retVal);
            }

            return retVal;
        }

        /// <summary>
        /// Increments the segment block number by setting the next higher bit.
        /// </summary>
        /// <param name="currentSegmentNumber">The current segment number.</param>
        /// <returns></returns>
        public static UInt32 IncrementSegmentBlockNumber(UInt32 currentSegmentNumber)
        {
            // With a contiguous low mask this sets the next bit; once bit 31 is set the shift
            // drops out and the value stays 0xFFFFFFFF.
            currentSegmentNumber = (currentSegmentNumber | (currentSegmentNumber << 1));
            return currentSegmentNumber;
        }
    }
}
