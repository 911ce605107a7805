/*
 * Lays out one switch-table entry. Byte 0 is a table index, bytes 1–4 are the ID, byte 5 is the
 * button index and byte 6 is a flags byte. In that flags byte the top bit marks a global
 * broadcaster and the low seven bits hold the broadcast type. Byte 7 is the broadcast channel and
 * byte 8 is a binding count. ToButton and FromButton convert between this layout and
 * EnOceanButton. FromButton writes only the first eight bytes and leaves out the binding count.
 */
using System;
using System.Collections.Generic;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Devices;

namespace ZalviRen.nLight.SensorNet.Packets.EnOcean
{
    public class EnOceanSwitchPayload : ImmutableBinaryChunk
    {
        public EnOceanSwitchPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public EnOceanSwitchPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public EnOceanSwitchPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected EnOceanSwitchPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public int TableIndex
        {
            get { return this[0]; }
        }

        public string EnOceanId
        {
            get { return BitHelper.BytesToHex(GetBytes(1, 4)); }
        }

        public int ButtonIndex
        {
            get { return this[5]; }
        }

        public EnOceanButtonId ButtonId
        {
            get { return new EnOceanButtonId(EnOceanId, ButtonIndex); }
        }

        public byte BroadcastTypeFlags
        {
            // Masks off the global bit, so a byte of 0x83 yields 0x03 here and true from
            // IsGlobalBroadcaster.
            get { return (byte)(this[6] & 0x7F); }
        }

        public ControlSignalType BroadcastType
        {
            get { return EnOceanButton.ByteToBroadcastType(BroadcastTypeFlags); }
        }

        public bool IsGlobalBroadcaster
        {
            get { return (this[6] & 0x80) == 0x80; }
        }

        public int BroadcastChannel
        {
            get { return this[7]; }
        }

        public int BindingCount
        {
            get { return this[8]; }
        }

        public bool IsEmpty
        {
            // An all-zero ID with zero button index, flags byte and channel means an unused table
            // slot. BindingCount is not part of this check.
            get { return EnOceanId == "00000000" && ButtonIndex == 0 && this[6] == 0 && this[7] == 0; }
        }

        public EnOceanButton ToButton()
        {
            // An empty slot has no button to build, so the conversion refuses it.
            if (IsEmpty)
            {
                throw new InvalidOperationException("Tried to convert an empty EnOceanSwitchPayload to an EnOceanButton");
            }

            return new EnOceanButton(ButtonId)
                {
                    BroadcastChannelIndex = BroadcastChannel,
                    BroadcastTypeFlags = BroadcastTypeFlags,
                    IsGlobalChannel = IsGlobalBroadcaster
                };
        }

        public static EnOceanSwitchPayload FromButton(int index, EnOceanButton button)
        {
            var id = button.ButtonId;
            var bytes = new List<byte>();

            // The byte order must match the getters: index at 0, ID at 1 to 4, button index at 5,
            // flags at 6, channel at 7.
            bytes.Add((byte)index);
            bytes.AddRange(BitHelper.HexToBytes(id.EnOceanId));
            bytes.Add((byte)id.ButtonIndex);

            byte flags = button.BroadcastTypeFlags;
            
            // Puts back the top bit that BroadcastTypeFlags masks off, so a round trip through
            // ToButton keeps IsGlobalChannel. Flags 0x03 on a global channel are written as 0x83.
            if (button.IsGlobalChannel)
            {
                flags |= 0x80;
            }

            bytes.Add(flags);
            bytes.Add((byte)button.BroadcastChannelIndex);

            return new EnOceanSwitchPayload(bytes.ToArray());
        }
    }
}
