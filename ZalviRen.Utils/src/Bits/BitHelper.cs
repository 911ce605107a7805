using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalviRen.Utils.Bits
{
    /// <summary>
    /// Byte, hex, bit and checksum helpers. Multi-byte integers are big-endian unless a method
    /// says otherwise.
    /// </summary>
    public static class BitHelper
    {
        /// <summary>
        /// Start values of the CRC-CCITT register.
        /// </summary>
        public enum InitialCrcValue : ushort
        {
            FFFF = 0xFFFF,
            CRC_SEED_0xFFFF = 0xFFFF,
        }

        /// <summary>
        /// The big-endian converter.
        /// </summary>
        public static EndianBitConverter BigEndian
        {
            get { return EndianBitConverter.Big; }
        }

        /// <summary>
        /// The little-endian converter.
        /// </summary>
        public static EndianBitConverter LittleEndian
        {
            get { return EndianBitConverter.Little; }
        }

        #region hex
        /// <summary>
        /// Upper-case hex of the bytes with no separator, e.g. { 0x19, 0x5C } gives "195C".
        /// </summary>
        public static string BytesToHex(this byte[] bytes)
        {
            return BytesToHex(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Upper-case hex of <paramref name="count"/> bytes from <paramref name="offset"/>.
        /// </summary>
        public static string BytesToHex(this byte[] bytes, int offset, int count)
        {
            return Convert.ToHexString(bytes, offset, count);
        }

        /// <summary>
        /// Upper-case hex of the bytes with <paramref name="separator"/> between bytes, e.g. "19 5C".
        /// </summary>
        public static string BytesToHex(this byte[] bytes, string separator)
        {
            var builder = new StringBuilder(bytes.Length * (2 + (separator ?? string.Empty).Length));
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(separator);
                }
                builder.Append(bytes[i].ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Bytes of a hex string (upper or lower case), e.g. "FE00" gives { 0xFE, 0x00 }.
        /// Throws <see cref="FormatException"/> for an odd length or a non-hex character.
        /// </summary>
        public static byte[] HexToBytes(this string hex)
        {
            return Convert.FromHexString(hex);
        }

        /// <summary>
        /// True when every character is a hex digit (any length; null is not hex).
        /// </summary>
        public static bool IsHex(string value)
        {
            if (value == null)
            {
                return false;
            }
            foreach (var c in value)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region integers
        /// <summary>
        /// Big-endian value of 1 or 2 bytes.
        /// </summary>
        public static ushort BytesToUInt16(this byte[] bytes)
        {
            return (ushort)FromBigEndian(bytes, 2);
        }

        /// <summary>
        /// Big-endian value of 1 to 4 bytes, e.g. { 0xFE, 0x00 } gives 0xFE00.
        /// </summary>
        public static uint BytesToUInt32(this byte[] bytes)
        {
            return (uint)FromBigEndian(bytes, 4);
        }

        /// <summary>
        /// The 2 big-endian bytes of <paramref name="value"/>.
        /// </summary>
        public static byte[] UInt16ToBytes(this ushort value)
        {
            return EndianBitConverter.Big.GetBytes(value);
        }

        /// <summary>
        /// The 4 big-endian bytes of <paramref name="value"/>.
        /// </summary>
        public static byte[] UInt32ToBytes(this uint value)
        {
            return EndianBitConverter.Big.GetBytes(value);
        }

        private static ulong FromBigEndian(byte[] bytes, int maxLength)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }
            if (bytes.Length > maxLength)
            {
                throw new ArgumentException($"At most {maxLength} bytes can be converted, not {bytes.Length}", nameof(bytes));
            }
            ulong value = 0;
            foreach (var b in bytes)
            {
                value = (value << 8) | b;
            }
            return value;
        }
        #endregion

        #region CRC and checksums
        /// <summary>
        /// Default CRC-16 polynomial (x^16 + x^15 + x^2 + 1).
        /// </summary>
        private const ushort Crc16Polynomial = 0x8005;

        /// <summary>
        /// CRC-16 with the given polynomial, most significant bit first, register starting at 0
        /// and no final XOR (with 0x8005 this is CRC-16/BUYPASS: "123456789" gives 0xFEE8).
        /// </summary>
        public static ushort CalcCrc16(ArraySegment<byte> data, ushort polynomial)
        {
            ushort crc = 0;
            for (int i = data.Offset; i < data.Offset + data.Count; i++)
            {
                crc = UpdateCrc16(crc, data.Array[i], polynomial);
            }
            return crc;
        }

        /// <summary>
        /// CRC-16 of the whole array; see <see cref="CalcCrc16(ArraySegment{byte}, ushort)"/>.
        /// </summary>
        public static ushort CalcCrc16(byte[] data, ushort polynomial)
        {
            return CalcCrc16(new ArraySegment<byte>(data), polynomial);
        }

        /// <summary>
        /// CRC-16 (polynomial 0x8005) of the whole stream: a seekable stream is read again from
        /// its start; the stream is left at its end.
        /// </summary>
        public static ushort CalcCrc16(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            ushort crc = 0;
            var buffer = new byte[256];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    crc = UpdateCrc16(crc, buffer[i], Crc16Polynomial);
                }
            }
            return crc;
        }

        private static ushort UpdateCrc16(ushort crc, byte b, ushort polynomial)
        {
            crc ^= (ushort)(b << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0
                    ? (ushort)((crc << 1) ^ polynomial)
                    : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// CRC-32 with a reflected polynomial (0xEDB88320 is the common CRC-32), zlib style:
        /// <paramref name="initial"/> is the CRC of the bytes before (0 to start), the register is
        /// inverted before and after. "123456789" gives 0xCBF43926.
        /// </summary>
        public static uint CalcCrc32(this byte[] data, uint polynomial = 0xEDB88320U, uint initial = 0U)
        {
            uint crc = ~initial;
            foreach (var b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ polynomial : crc >> 1;
                }
            }
            return ~crc;
        }

        /// <summary>
        /// CRC-32 of <paramref name="data"/> with the reflected <paramref name="polynomial"/>,
        /// starting fresh; see <see cref="CalcCrc32"/>.
        /// </summary>
        public static uint ComputeCrc32(byte[] data, uint polynomial)
        {
            return CalcCrc32(data, polynomial, 0U);
        }

        /// <summary>
        /// CRC-CCITT (polynomial 0x1021, most significant bit first, no final XOR) as 2 big-endian
        /// bytes. With the 0xFFFF start (the default) "123456789" gives 0x29B1.
        /// </summary>
        public static byte[] CalcCrcCcitt(this byte[] data, InitialCrcValue initialValue = InitialCrcValue.FFFF)
        {
            ushort crc = (ushort)initialValue;
            foreach (var b in data)
            {
                crc = UpdateCrc16(crc, b, 0x1021);
            }
            return UInt16ToBytes(crc);
        }

        /// <summary>
        /// 8-bit Fletcher checksum (as in UBX frames) of <paramref name="count"/> bytes from
        /// <paramref name="offset"/>: Cka sums the bytes, Ckb sums the running Cka values, both mod 256.
        /// </summary>
        public static void Checksum(IList<byte> bytes, int offset, int count, out byte cka, out byte ckb)
        {
            byte a = 0;
            byte b = 0;
            for (int i = offset; i < offset + count; i++)
            {
                unchecked
                {
                    a += bytes[i];
                    b += a;
                }
            }
            cka = a;
            ckb = b;
        }

        /// <summary>
        /// Writes the checksum of <paramref name="count"/> bytes from <paramref name="offset"/>
        /// into the two bytes right after them, Cka first.
        /// </summary>
        public static void Checksum(byte[] buffer, int offset, int count)
        {
            byte cka, ckb;
            Checksum(buffer, offset, count, out cka, out ckb);
            buffer[offset + count] = cka;
            buffer[offset + count + 1] = ckb;
        }
        #endregion

        #region bit arrays
        /// <summary>
        /// Compares two bit arrays as unsigned numbers (bit 0 least significant); missing bits of
        /// the shorter array count as 0.
        /// </summary>
        public static int CompareBitArrays(BitArray a, BitArray b)
        {
            for (int i = Math.Max(a.Length, b.Length) - 1; i >= 0; i--)
            {
                var bitA = i < a.Length && a[i];
                var bitB = i < b.Length && b[i];
                if (bitA != bitB)
                {
                    return bitA ? 1 : -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Value of the bits, bit 0 least significant (at most 32 bits).
        /// </summary>
        public static int BitArrayToInt(BitArray bits)
        {
            if (bits.Length > 32)
            {
                throw new ArgumentException("At most 32 bits can be converted", nameof(bits));
            }
            int value = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                {
                    value |= 1 << i;
                }
            }
            return value;
        }

        /// <summary>
        /// The 32 bits of <paramref name="value"/>, bit 0 least significant.
        /// </summary>
        public static BitArray IntToBitArray(this int value)
        {
            return new BitArray(new[] { value });
        }
        #endregion

        #region timestamps
        /// <summary>
        /// The cloud's row version (base64 of an 8-byte big-endian counter) as a number;
        /// null or empty gives 0.
        /// </summary>
        public static long StringToTimeStamp(this string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return 0;
            }
            var bytes = Convert.FromBase64String(version);
            return (long)FromBigEndian(bytes, 8);
        }

        /// <summary>
        /// The cloud row version string of a number from <see cref="StringToTimeStamp"/>;
        /// 0 (no version yet) gives null.
        /// </summary>
        public static string TimestampToString(long timestamp)
        {
            if (timestamp == 0)
            {
                return null;
            }
            return Convert.ToBase64String(EndianBitConverter.Big.GetBytes(timestamp));
        }
        #endregion
    }
}
