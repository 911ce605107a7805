using System;
using System.Collections.Generic;
using System.IO;

namespace ZalviRen.Utils.Bits
{
    /// <summary>
    /// Read-only, seekable stream over a list of byte chunks read one after another. The list may
    /// keep growing while the stream is read: <see cref="Length"/> and reads always see the chunks
    /// present at that moment, so a read that hit the end can succeed later.
    /// </summary>
    public class SegmentStream : Stream
    {
        private readonly List<IList<byte>> _chunks;
        private long _position;

        public SegmentStream(List<IList<byte>> chunks)
        {
            _chunks = chunks ?? throw new ArgumentNullException(nameof(chunks));
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// Total bytes of all chunks present now.
        /// </summary>
        public override long Length
        {
            get
            {
                long length = 0;
                foreach (var chunk in _chunks)
                {
                    length += chunk.Count;
                }
                return length;
            }
        }

        public override long Position
        {
            get { return _position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            long chunkStart = 0;
            foreach (var chunk in _chunks)
            {
                if (read == count)
                {
                    break;
                }
                var chunkEnd = chunkStart + chunk.Count;
                // Copies from the chunk holding the current position, then from the following ones.
                while (_position < chunkEnd && read < count)
                {
                    buffer[offset + read] = chunk[(int)(_position - chunkStart)];
                    read++;
                    _position++;
                }
                chunkStart = chunkEnd;
            }
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long target;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    target = offset;
                    break;
                case SeekOrigin.Current:
                    target = _position + offset;
                    break;
                default:
                    target = Length + offset;
                    break;
            }
            if (target < 0)
            {
                throw new IOException("Cannot seek before the start of the stream");
            }
            _position = target;
            return _position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
