/*
 * Reads a four-byte network ping reply: status, hop layer, daughter count and a flags byte. Every
 * constructor checks the length after the base constructor runs. A NetworkPingPayload therefore
 * always holds exactly four bytes, and the indexed getters stay within it.
 */
using System;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class NetworkPingPayload : ImmutableBinaryChunk
    {
        [Flags]
        public enum DeviceFlags
        {
            /// <summary>
            /// Bit 1 has no named flag, so HasFlag ignores it. A flags byte of 0x0D reads as
            /// IsRepeater, GmConnected and AdapterConnected all true.
            /// </summary>
            IsRepeater       = 1 << 0,
            GmConnected      = 1 << 2,
            AdapterConnected = 1 << 3
        }

        private const int PayloadLength = 4;

        public NetworkPingPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
            ValidatePayload();
        }

        public NetworkPingPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
            ValidatePayload();
        }

        public NetworkPingPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
            ValidatePayload();
        }

        protected NetworkPingPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            ValidatePayload();
        }

        private void ValidatePayload()
        {
            if (Length != PayloadLength)
            {
                // A chunk of the wrong length throws here, from inside the constructor.
                throw new ArgumentOutOfRangeException(String.Format("NetworkPing payload must be {0} bytes", PayloadLength));
            }
        }

        public int Status
        {
            get { return this[0]; }
        }

        public int HopLayer
        {
            get { return this[1]; }
        }

        public int DaughterCount
        {
            get { return this[2]; }
        }

        /// <summary>
        /// Casts the raw byte without masking, so unnamed bits stay set but do not affect the three
        /// HasFlag checks.
        /// </summary>
        private DeviceFlags Flags
        {
            get { return (DeviceFlags)this[3]; }
        }

        public bool IsRepeater
        {
            get { return Flags.HasFlag(DeviceFlags.IsRepeater); }
        }

        public bool GmConnected
        {
            get { return Flags.HasFlag(DeviceFlags.GmConnected); }
        }

        public bool AdapterConnected
        {
            get { return Flags.HasFlag(DeviceFlags.AdapterConnected); }
        }
    }
}
