using System;

namespace ZalviRen.Utils.XModem
{
    /// <summary>
    /// <see cref="IFile"/> over bytes held in memory.
    /// </summary>
    public class GenericFile : IFile
    {
        private readonly byte[] _data;

        public GenericFile(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public int Length
        {
            get { return _data.Length; }
        }

        /// <summary>
        /// A copy of all the bytes.
        /// </summary>
        public byte[] GetBytes()
        {
            return GetBytes(0, _data.Length);
        }

        /// <summary>
        /// A copy of <paramref name="length"/> bytes from <paramref name="offset"/>.
        /// </summary>
        public byte[] GetBytes(int offset, int length)
        {
            var bytes = new byte[length];
            Array.Copy(_data, offset, bytes, 0, length);
            return bytes;
        }
    }
}
