/*
 * Reads one six-byte EnOcean event record from an immutable byte chunk. The record holds four ID
 * bytes, then a byte with the button index in its high nibble and the broadcast type in its low
 * nibble, then an elapsed-time byte. ReadEnOceanEventsPayload cuts these records out of a response
 * and stops at the first one where IsEmpty is true.
 */
using System;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Devices;

namespace ZalviRen.nLight.SensorNet.Packets.EnOcean
{
    public class EnOceanEventPayload : ImmutableBinaryChunk
    {
        public EnOceanEventPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public EnOceanEventPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public EnOceanEventPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected EnOceanEventPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public string EnOceanId
        {
            get { return BitHelper.BytesToHex(GetBytes(0, 4)); }
        }

        public int ButtonIndex
        {
            // Byte 4 = 0x35 gives button index 3, and the low nibble 5 goes to BroadcastType.
            get { return (this[4] >> 4) & 0x0F; }
        }

        public EnOceanButtonId ButtonId
        {
            get { return new EnOceanButtonId(EnOceanId, ButtonIndex); }
        }

        public ControlSignalType BroadcastType
        {
            get { return EnOceanButton.ByteToBroadcastType((byte)(this[4] & 0x0F)); }
        }

        public int TimeSinceObserved
        {
            get { return this[5]; }
        }

        public bool IsEmpty
        {
            // A record whose ID and both trailing bytes are all zero marks the end of the event
            // list.
            get { return EnOceanId == "00000000" && this[4] == 0 && this[5] == 0; }
        }
    }
}
