/*
 * Reads and builds a fixed five-byte global control record. Byte 0 holds the signal type flags,
 * byte 1 the control state or absolute dim level, byte 2 a keep-alive flag, byte 3 a zero-based
 * channel number and byte 4 a sequence index. Constructors wrap a byte array, a segment trimmed to
 * five bytes, or a five-byte window of an existing chunk. The static factories build the bytes
 * themselves and pass false for untrustedInputSource.
 */
using System;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Status
{
    public class GlobalControlBroadcastAtom : ImmutableBinaryChunk
    {
        private const int LineLength = 5;


        //*******************************************************************
        public GlobalControlBroadcastAtom(byte[] lineBytes)
            : this(new ArraySegment<byte>(lineBytes))
        {
        }

        //*******************************************************************
        public GlobalControlBroadcastAtom(ArraySegment<byte> lineSegment)
            : base(Trim(lineSegment, LineLength), true)
        {
        }

        //*******************************************************************
        public GlobalControlBroadcastAtom(ImmutableBinaryChunk chunk, int offset = 0)
            : base(chunk, offset, LineLength)
        {
        }

        //*******************************************************************
        protected GlobalControlBroadcastAtom(byte[] lineBytes, bool untrustedInputSource)
            : base(lineBytes, untrustedInputSource)
        {
        }

        //*******************************************************************
        public GlobalControlSignalTypes SignalType
        {
            get { return (GlobalControlSignalTypes)this[0]; }
        }

        public bool IsKeepAlive
        {
            get { return this[2] > 0; }
        }

        public int ChannelNumber
        {
            // Stored zero-based, so a byte 3 of 0 reads as channel 1; FromValues subtracts one
            // when writing, keeping the two sides consistent.
            get { return this[3] + 1; }
        }

        public int SequenceIndex
        {
            get { return this[4]; }
        }

        //*******************************************************************
        public bool IsSwitchOn
        {
            // Each Is property needs both its bit in byte 0 and a nonzero byte 1, so a signal type
            // that includes Switch with byte 1 equal to 0 gives false; byte 1 acts as the on/off
            // state.
            get { return ((int)SignalType & (int)GlobalControlSignalTypes.Switch) > 0 && this[1] > 0; }
        }

        public bool IsOccupied
        {
            get { return ((int)SignalType & (int)GlobalControlSignalTypes.Occupancy) > 0 && this[1] > 0; }
        }

        //*******************************************************************
        public bool IsInhibitingDaylight
        {
            get { return ((int)SignalType & (int)GlobalControlSignalTypes.InhibitDaylight) > 0 && this[1] > 0; }
        }

        public bool IsDimUp
        {
            get { return ((int)SignalType & (int)GlobalControlSignalTypes.DimUp) > 0 && this[1] > 0; }
        }

        //*******************************************************************
        public bool IsDimAbsolute
        {
            get { return ((int)SignalType & (int)GlobalControlSignalTypes.DimAbsolute) > 0 && this[1] > 0; }
        }

        public int AbsoluteDimLevel
        {
            // Raw byte 1, returned whether or not the DimAbsolute bit is set in byte 0.
            get { return this[1]; }
        }



        //*******************************************************************
        public static GlobalControlBroadcastAtom FromTruncatedAtom(ImmutableBinaryChunk chunk, int offset = 0, int sequenceIndex = 0)
        {
            var atomBytes = new byte[LineLength];
            // Copies only the first four bytes, so the source must have four readable bytes from
            // offset; the fifth byte comes from the sequenceIndex argument instead.
            chunk.CopyBytes(offset, atomBytes, 0, LineLength - 1);
            // The cast keeps only the low byte, so a sequenceIndex of 256 is stored as 0.
            atomBytes[LineLength - 1] = (byte)sequenceIndex;
            return new GlobalControlBroadcastAtom(atomBytes, false);
        }

        //*******************************************************************
        public static GlobalControlBroadcastAtom FromAbsoluteDimmingValues(int absDimLevel, int channelNumber)
        {
            return FromValues(GlobalControlSignalTypes.DimAbsolute, absDimLevel, channelNumber);
        }

        //*******************************************************************
        public static GlobalControlBroadcastAtom FromValues(GlobalControlSignalTypes signalType, int controlState, int channelNumber, bool isKeepAlive = false, int sequenceIndex = 0)
        {
            // Each int is cast to a byte with no range check; channelNumber 1 stores 0, while
            // channelNumber 0 wraps to 255, which reads back as channel 256.
            return new GlobalControlBroadcastAtom(new[]
											{
                                                (byte)signalType, 
                                                (byte)controlState, 
                                                isKeepAlive ? (byte)1 : (byte)0, 
                                                (byte)(channelNumber - 1), 
                                                (byte)sequenceIndex
											}, false);
        }
    }
}
