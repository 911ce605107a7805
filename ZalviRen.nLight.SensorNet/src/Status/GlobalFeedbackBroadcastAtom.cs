/*
 * Reads and builds a fixed nineteen-byte global feedback record. Byte 0 holds the tracked signal
 * type flags, byte 1 a relay-closed flag, byte 2 a keep-alive flag, and the remaining bytes a
 * channel bitmap read and written through TrackingChannelsField. Constructors wrap an array, a
 * trimmed segment or a window of an existing chunk, while FromValues fills a zeroed array and
 * marks it as not from an untrusted source.
 */
using System;
using System.Collections;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Status
{
    public class GlobalFeedbackBroadcastAtom : ImmutableBinaryChunk
    {
        private const int LineLength = 19;


        //*******************************************************************
        public GlobalFeedbackBroadcastAtom(byte[] lineBytes)
            : this(new ArraySegment<byte>(lineBytes))
        {
        }

        //*******************************************************************
        public GlobalFeedbackBroadcastAtom(ArraySegment<byte> lineSegment)
            : base(Trim(lineSegment, LineLength), true)
        {
        }

        //*******************************************************************
        public GlobalFeedbackBroadcastAtom(ImmutableBinaryChunk chunk, int offset = 0)
            : base(chunk, offset, LineLength)
        {
        }

        //*******************************************************************
        protected GlobalFeedbackBroadcastAtom(byte[] lineBytes, bool untrustedInputSource)
            : base(lineBytes, untrustedInputSource)
        {
        }

        //*******************************************************************
        public GlobalControlSignalTypes TrackedSignalTypes
        {
            get { return (GlobalControlSignalTypes)this[0]; }
        }


        public bool IsRelayClosed
        {
            // Any nonzero byte counts as closed, though FromValues only ever writes 0 or 1.
            get { return this[1] > 0; }
        }

        public bool IsKeepAlive
        {
            get { return this[2] > 0; }
        }

        public BitArray TrackedGlobalChannels
        {
            get { return TrackingChannelsField.ReadBitArray(Segment); }
        }

        //*******************************************************************
        private static readonly SimpleDataField TrackingChannelsField =
            new SimpleDataField(3, 0, 128);


        //*******************************************************************
        public static GlobalFeedbackBroadcastAtom FromValues(GlobalControlSignalTypes trackedSignalTypes, bool isRelayClosed, BitArray trackedChannelNumbers, bool isKeepAlive = false)
        {
            var atomBytes = new byte[LineLength];
            atomBytes[0] = (byte)trackedSignalTypes;
            atomBytes[1] = (byte)(isRelayClosed ? 1 : 0);
            atomBytes[2] = (byte)(isKeepAlive ? 1 : 0);
            // Writes only into the bitmap area after the header, so the three bytes set above are
            // not overwritten.
            TrackingChannelsField.WriteToBytes(trackedChannelNumbers, atomBytes);
            return new GlobalFeedbackBroadcastAtom(atomBytes, false);
        }
    }
}
