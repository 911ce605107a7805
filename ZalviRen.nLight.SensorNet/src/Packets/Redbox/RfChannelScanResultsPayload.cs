/*
 * Wraps a 16-byte channel scan reply: the header bytes 0xC7 0x18, a 2-byte sample count at bytes
 * 2-3, and 12 signed readings at bytes 4-15 for channels 1 through 12. Results builds a
 * channel-to-reading dictionary on first access and caches it in _scanResults. Later reads return
 * the same instance, so changes callers make to it persist.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ZalviRen.Utils.Bits;

    public class RfChannelScanResultsPayload : SimpleBinaryChunk
    {
        /// <summary>
        /// Null until Results is first read. BuildResults fills it.
        /// </summary>
        private Dictionary<RfChannel, int> _scanResults;

        public RfChannelScanResultsPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("Payload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x18)
            {
                throw new ArgumentException("Payload [1] must be 0x18");
            }

            // Exactly 16 bytes: 2 header, 2 sample-count and 12 reading bytes.
            if (payloadBytes.Count() != 16)
            {
                throw new ArgumentException("Payload must be 16 in length");
            }
        }

        public RfChannelScanResultsPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public RfChannelScanResultsPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected RfChannelScanResultsPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("Payload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x18)
            {
                throw new ArgumentException("Payload [1] must be 0x18");
            }

            if (payloadBytes.Count() != 16)
            {
                throw new ArgumentException("Payload must be 16 in length");
            }
        }

        public int SampleCount
        {
            get { return BitHelper.BytesToUInt16(this.GetBytes(2, 2)); }
        }

        public Dictionary<RfChannel, int> Results
        {
            get
            {
                if (this._scanResults == null)
                {
                    this.BuildResults();
                }

                return this._scanResults;
            }
        }

        private void BuildResults()
        {
            this._scanResults = new Dictionary<RfChannel, int>();

            for (int i = 0; i < 12; i++)
            {
                // Channel numbers start at 1, so the reading at index i + 4 belongs to channel i +
                // 1.
                RfChannel channel = (RfChannel)(i + 1);
                // Each reading is signed, so byte 0xB0 at index 4 becomes -80 for channel 1.
                int value = (SByte)this[i + 4];
                this._scanResults.Add(channel, value);
            }
        }
    }
}
