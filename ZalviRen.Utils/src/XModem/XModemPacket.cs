using System;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Utils.XModem
{
    /// <summary>
    /// One XMODEM packet: either a single control byte (ACK, NAK, CAN, EOT, 'C') or a data block
    /// SOH, block number, its complement, <see cref="BlockSize"/> data bytes and a check value
    /// (CRC-16/XMODEM high byte first, or the 8-bit sum in checksum mode).
    /// </summary>
    public class XModemPacket
    {
        /// <summary>
        /// Data bytes in every block.
        /// </summary>
        public const int BlockSize = 128;

        /// <summary>
        /// Fills the unused end of the last block (CP/M end-of-file).
        /// </summary>
        public const byte PaddingByte = 0x1A;

        /// <summary>
        /// A control packet of a single byte.
        /// </summary>
        public XModemPacket(XModemPacketType type)
        {
            if (type == XModemPacketType.StartOfHeader)
            {
                throw new ArgumentException("A data block needs its number and data", nameof(type));
            }
            Type = type;
        }

        /// <summary>
        /// A data block. Data shorter than <see cref="BlockSize"/> is padded.
        /// </summary>
        public XModemPacket(byte blockNumber, byte[] data, bool useCrc)
        {
            if (data.Length > BlockSize)
            {
                throw new ArgumentException($"A block holds at most {BlockSize} bytes", nameof(data));
            }
            Type = XModemPacketType.StartOfHeader;
            BlockNumber = blockNumber;
            UseCrc = useCrc;
            Data = new byte[BlockSize];
            Array.Copy(data, Data, data.Length);
            for (int i = data.Length; i < BlockSize; i++)
            {
                Data[i] = PaddingByte;
            }
        }

        public XModemPacketType Type { get; private set; }

        /// <summary>
        /// Block number (mod 256) of a data block; the first block is 1.
        /// </summary>
        public byte BlockNumber { get; private set; }

        /// <summary>
        /// The <see cref="BlockSize"/> data bytes of a data block; null for control packets.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// True when a data block ends with a 2-byte CRC, false for the 1-byte sum.
        /// </summary>
        public bool UseCrc { get; private set; }

        /// <summary>
        /// Length in bytes of an encoded packet starting with <paramref name="type"/>.
        /// </summary>
        public static int EncodedLength(XModemPacketType type, bool useCrc)
        {
            return type == XModemPacketType.StartOfHeader ? 3 + BlockSize + (useCrc ? 2 : 1) : 1;
        }

        /// <summary>
        /// The bytes sent on the wire.
        /// </summary>
        public byte[] Encode()
        {
            if (Type != XModemPacketType.StartOfHeader)
            {
                return new[] { (byte)Type };
            }
            var bytes = new byte[EncodedLength(Type, UseCrc)];
            bytes[0] = (byte)Type;
            bytes[1] = BlockNumber;
            bytes[2] = (byte)(0xFF - BlockNumber);
            Array.Copy(Data, 0, bytes, 3, BlockSize);
            if (UseCrc)
            {
                var crc = Crc(Data);
                bytes[3 + BlockSize] = (byte)(crc >> 8);
                bytes[4 + BlockSize] = (byte)crc;
            }
            else
            {
                bytes[3 + BlockSize] = Sum(Data);
            }
            return bytes;
        }

        /// <summary>
        /// Reads an encoded packet.
        /// </summary>
        /// <exception cref="ArgumentException">Unknown type, wrong length, bad block number
        /// complement or bad check value.</exception>
        public static XModemPacket Decode(byte[] bytes, bool useCrc = true)
        {
            if (bytes == null || bytes.Length == 0)
            {
                throw new ArgumentException("Empty XMODEM packet");
            }
            var type = (XModemPacketType)bytes[0];
            if (!Enum.IsDefined(typeof(XModemPacketType), type))
            {
                throw new ArgumentException($"Unknown XMODEM packet type 0x{bytes[0]:X2}");
            }
            if (bytes.Length != EncodedLength(type, useCrc))
            {
                throw new ArgumentException($"XMODEM {type} packet has {bytes.Length} bytes, expected {EncodedLength(type, useCrc)}");
            }
            if (type != XModemPacketType.StartOfHeader)
            {
                return new XModemPacket(type);
            }
            if (bytes[2] != (byte)(0xFF - bytes[1]))
            {
                throw new ArgumentException("XMODEM block number and its complement disagree");
            }
            var data = new byte[BlockSize];
            Array.Copy(bytes, 3, data, 0, BlockSize);
            var checkOk = useCrc
                ? (ushort)((bytes[3 + BlockSize] << 8) | bytes[4 + BlockSize]) == Crc(data)
                : bytes[3 + BlockSize] == Sum(data);
            if (!checkOk)
            {
                throw new ArgumentException("XMODEM block check value mismatch");
            }
            return new XModemPacket(bytes[1], data, useCrc);
        }

        /// <summary>
        /// CRC-16/XMODEM: polynomial 0x1021, register starting at 0.
        /// </summary>
        private static ushort Crc(byte[] data)
        {
            return BitHelper.CalcCrc16(data, 0x1021);
        }

        private static byte Sum(byte[] data)
        {
            byte sum = 0;
            foreach (var b in data)
            {
                unchecked
                {
                    sum += b;
                }
            }
            return sum;
        }
    }
}
