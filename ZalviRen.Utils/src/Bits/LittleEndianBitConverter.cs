namespace ZalviRen.Utils.Bits
{
    /// <summary>
    /// Converter that puts the least significant byte first.
    /// </summary>
    public sealed class LittleEndianBitConverter : EndianBitConverter
    {
        public override Endianness Endianness
        {
            get { return Endianness.LittleEndian; }
        }

        protected override void CopyBytesImpl(ulong value, int bytes, byte[] buffer, int index)
        {
            for (int i = 0; i < bytes; i++)
            {
                buffer[index + i] = unchecked((byte)(value & 0xff));
                value >>= 8;
            }
        }

        protected override ulong FromBytes(byte[] value, int startIndex, int bytesToConvert)
        {
            ulong ret = 0;
            for (int i = bytesToConvert - 1; i >= 0; i--)
            {
                ret = unchecked((ret << 8) | value[startIndex + i]);
            }
            return ret;
        }
    }
}
