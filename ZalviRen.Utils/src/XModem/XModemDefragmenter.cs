using System;
using System.Collections.Generic;

namespace ZalviRen.Utils.XModem
{
    /// <summary>
    /// Collects the fragments (for example BLE notifications) of one XMODEM packet. The first
    /// byte tells the packet type and so how many bytes make it whole.
    /// </summary>
    public class XModemDefragmenter
    {
        private readonly List<byte> _bytes = new List<byte>();

        /// <summary>
        /// True once a whole packet has been read.
        /// </summary>
        public bool IsFinished
        {
            get { return Packet != null; }
        }

        /// <summary>
        /// The packet, once finished; null before.
        /// </summary>
        public XModemPacket Packet { get; private set; }

        /// <summary>
        /// Adds the next fragment.
        /// </summary>
        /// <exception cref="ArgumentException">The bytes are no XMODEM packet, or run past its end.
        /// The collected bytes are then dropped so the next fragment starts a new packet.</exception>
        public void Consume(IList<byte> fragment)
        {
            if (IsFinished)
            {
                throw new ArgumentException("The XMODEM packet is already complete");
            }
            _bytes.AddRange(fragment);
            if (_bytes.Count == 0)
            {
                return;
            }
            try
            {
                var type = (XModemPacketType)_bytes[0];
                if (!Enum.IsDefined(typeof(XModemPacketType), type))
                {
                    throw new ArgumentException($"Unknown XMODEM packet type 0x{_bytes[0]:X2}");
                }
                var expected = XModemPacket.EncodedLength(type, true);
                if (_bytes.Count > expected)
                {
                    throw new ArgumentException($"XMODEM {type} packet has {_bytes.Count} bytes, expected {expected}");
                }
                if (_bytes.Count == expected)
                {
                    Packet = XModemPacket.Decode(_bytes.ToArray(), true);
                }
            }
            catch (ArgumentException)
            {
                _bytes.Clear();
                throw;
            }
        }
    }
}
