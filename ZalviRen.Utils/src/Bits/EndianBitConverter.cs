using System;

namespace ZalviRen.Utils.Bits
{
    /// <summary>
    /// Like <see cref="BitConverter"/>, but with the byte order chosen by the subclass instead of
    /// the machine's: <see cref="Big"/> writes the most significant byte first, <see cref="Little"/> last.
    /// </summary>
    public abstract class EndianBitConverter
    {
        private static readonly LittleEndianBitConverter _little = new LittleEndianBitConverter();
        private static readonly BigEndianBitConverter _big = new BigEndianBitConverter();

        /// <summary>
        /// Shared little-endian converter.
        /// </summary>
        public static LittleEndianBitConverter Little
        {
            get { return _little; }
        }

        /// <summary>
        /// Shared big-endian converter.
        /// </summary>
        public static BigEndianBitConverter Big
        {
            get { return _big; }
        }

        /// <summary>
        /// The byte order of this converter.
        /// </summary>
        public abstract Endianness Endianness { get; }

        /// <summary>
        /// True when the least significant byte comes first.
        /// </summary>
        public bool IsLittleEndian
        {
            get { return Endianness == Endianness.LittleEndian; }
        }

        /// <summary>
        /// Writes the low <paramref name="bytes"/> bytes of <paramref name="value"/> into
        /// <paramref name="buffer"/> at <paramref name="index"/> in this converter's order.
        /// </summary>
        protected abstract void CopyBytesImpl(ulong value, int bytes, byte[] buffer, int index);

        /// <summary>
        /// Reads <paramref name="bytesToConvert"/> bytes at <paramref name="startIndex"/> as an
        /// unsigned number in this converter's order.
        /// </summary>
        protected abstract ulong FromBytes(byte[] value, int startIndex, int bytesToConvert);

        private ulong CheckedFromBytes(byte[] value, int startIndex, int bytesToConvert)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (startIndex < 0 || startIndex > value.Length - bytesToConvert)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex));
            }
            return FromBytes(value, startIndex, bytesToConvert);
        }

        private byte[] GetBytes(ulong value, int bytes)
        {
            var buffer = new byte[bytes];
            CopyBytesImpl(value, bytes, buffer, 0);
            return buffer;
        }

        private void CheckedCopyBytes(ulong value, int bytes, byte[] buffer, int index)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            if (index < 0 || index > buffer.Length - bytes)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            CopyBytesImpl(value, bytes, buffer, index);
        }

        #region To...
        public short ToInt16(byte[] value, int startIndex)
        {
            return unchecked((short)CheckedFromBytes(value, startIndex, 2));
        }

        public ushort ToUInt16(byte[] value, int startIndex)
        {
            return unchecked((ushort)CheckedFromBytes(value, startIndex, 2));
        }

        public int ToInt32(byte[] value, int startIndex)
        {
            return unchecked((int)CheckedFromBytes(value, startIndex, 4));
        }

        public uint ToUInt32(byte[] value, int startIndex)
        {
            return unchecked((uint)CheckedFromBytes(value, startIndex, 4));
        }

        /// <summary>
        /// Reads 16 bytes as a Guid. Big-endian takes the bytes in the order the Guid is written
        /// as text; little-endian takes the layout of <see cref="Guid.ToByteArray()"/>.
        /// </summary>
        public Guid ToGuid(byte[] value, int startIndex = 0)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (startIndex < 0 || startIndex > value.Length - 16)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex));
            }
            return new Guid(new ReadOnlySpan<byte>(value, startIndex, 16), !IsLittleEndian);
        }
        #endregion

        #region GetBytes
        public byte[] GetBytes(short value)
        {
            return GetBytes(unchecked((ulong)value), 2);
        }

        public byte[] GetBytes(ushort value)
        {
            return GetBytes(value, 2);
        }

        public byte[] GetBytes(int value)
        {
            return GetBytes(unchecked((ulong)value), 4);
        }

        public byte[] GetBytes(uint value)
        {
            return GetBytes(value, 4);
        }

        public byte[] GetBytes(long value)
        {
            return GetBytes(unchecked((ulong)value), 8);
        }

        /// <summary>
        /// The 16 bytes of a Guid, in the order <see cref="ToGuid"/> reads them.
        /// </summary>
        public byte[] GetBytes(Guid value)
        {
            return value.ToByteArray(!IsLittleEndian);
        }
        #endregion

        #region CopyBytes
        public void CopyBytes(ushort value, byte[] buffer, int index)
        {
            CheckedCopyBytes(value, 2, buffer, index);
        }

        public void CopyBytes(int value, byte[] buffer, int index)
        {
            CheckedCopyBytes(unchecked((ulong)value), 4, buffer, index);
        }

        public void CopyBytes(uint value, byte[] buffer, int index)
        {
            CheckedCopyBytes(value, 4, buffer, index);
        }
        #endregion
    }
}
