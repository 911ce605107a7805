namespace ZalviRen.Utils.Bits
{
    /// <summary>
    /// Converter that puts the most significant byte first (network order).
    /// </summary>
    public sealed class BigEndianBitConverter : EndianBitConverter
    {
        public override Endianness Endianness
        {
            get { return Endianness.BigEndian; }
        }

        protected override void CopyBytesImpl(ulong value, int bytes, byte[] buffer, int index)
        {
            for (int i = bytes - 1; i >= 0; i--)
            {
                buffer[index + i] = unchecked((byte)(value & 0xff));
                value >>= 8;
            }
        }

        protected override ulong FromBytes(byte[] value, int startIndex, int bytesToConvert)
        {
            ulong ret = 0;
            for (int i = 0; i < bytesToConvert; i++)
            {
                ret = unchecked((ret << 8) | value[startIndex + i]);
            }
            return ret;
        }
    }
}
