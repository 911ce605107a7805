/*
 * Turns an MSP430 text image into a read-only stream of bytes. The image is made of '@' lines with
 * a four-digit hex address, then two-digit hex bytes separated by spaces or line breaks, and a
 * final 'q'. Read walks the text through ReadAddress and ReadDataByte, filling the gap before each
 * later block with 0xFF, so stream position i holds the byte at StartingAddress plus i, wrapping
 * at 0x10000. Seek only reads forward; a backward seek rewinds the underlying stream and reads
 * from the start again, so that stream must allow setting Position.
 */
using System;
using System.Globalization;
using System.IO;

namespace ZalviRen.nLight.Firmware
{
    public class Msp430ConcatenatedStream : Stream
    {
        /// <summary>
        /// Source of all characters; Seek resets both its base stream and its buffer.
        /// </summary>
        readonly StreamReader _reader;

        /// <summary>
        /// Count of bytes produced so far, padding bytes included.
        /// </summary>
        long _position;

        [CLSCompliant(false)]
        public ushort StartingAddress { get; private set; }

        [CLSCompliant(false)]
        public ushort CurrentAddress { get; private set; }

        /// <summary>
        /// Stays -1 until a Read meets the final 'q'.
        /// </summary>
        long _length = -1;
        /// <summary>
        /// Address of the latest '@' block after the first; zero turns padding off.
        /// </summary>
        ushort _nextAddress;

        public Msp430ConcatenatedStream(Stream msp430TxtStream)
        {
            _reader = new StreamReader(msp430TxtStream);

            StartingAddress = ReadAddress();
            CurrentAddress = StartingAddress;
        }

        ushort ReadAddress()
        {
            // Peek checks the marker without consuming it, so a non-address line is left in place.
            if(_reader.Peek() != '@')
            {
                throw new FormatException("Failed to parse stream as MSP430-txt; Expected '@'");
            }

            ReadChar();

            var address =
                new string(new[] {
                    ReadChar(),
                    ReadChar(),
                    ReadChar(),
                    ReadChar()
                });
            ConsumeWhitespace();
            
            // Exactly four characters are taken, so an address always spans four hex digits.
            return ushort.Parse(address, NumberStyles.HexNumber);
        }

        private byte ReadDataByte()
        {
            byte value;
            // Example: a block at 0xC000 with four bytes leaves CurrentAddress at 0xC004; '@C010'
            // then sets _nextAddress, so twelve 0xFF bytes come out before parsing resumes.
            if (_nextAddress > 0 && CurrentAddress < _nextAddress)
                value = (byte) 0xFF;
            else
            {
                value =
                   byte.Parse(new string(new[]
                   {
                            ReadChar(),
                            ReadChar()
                   }), NumberStyles.HexNumber);
                ConsumeWhitespace();
            }

            _position++;
            // ushort arithmetic wraps here, so a byte at 0xFFFF leaves CurrentAddress at 0.
            CurrentAddress++;

            return value;
        }

        private void ConsumeWhitespace()
        {
            // Only space, carriage return and line feed are skipped.
            while (_reader.Peek() == ' ' || _reader.Peek() == '\r' || _reader.Peek() == '\n')
            {
                ReadChar();
            }
        }

        char ReadChar()
        {
            return (char)_reader.Read();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var i = offset;
            while (i < offset + count)
            {
                // The final 'q' ends the stream only once CurrentAddress has wrapped to 0, that is
                // after the last block has reached 0xFFFF.
                if (_reader.Peek() == 'q' && CurrentAddress == 0)
                {
                    _length = Position;
                    break;
                }
                
                if (_reader.Peek() == '@')
                {
                    var nextAddress = ReadAddress();
                    // The constructor has read the first block's address, so a block that starts
                    // before any byte is read is jumped to; every later one only sets the padding
                    // target, so the gap before it is filled with 0xFF.
                    if (_position == 0)
                    {
                        CurrentAddress = nextAddress;
                        _nextAddress = nextAddress;
                    }
                    else
                    {
                        _nextAddress = nextAddress;
                    }
                }
                else
                    buffer[i++] = ReadDataByte();

            }
            // Fewer than count bytes come back when the end is reached; a call made at the end
            // returns 0.
            return i - offset;
        }

        public override long Length
        {
            get
            {
                // An unknown length is found by reading to the end and then seeking back, which
                // costs a full pass plus a re-read up to the old position.
                if (_length < 0)
                {
                    var oldPos = Position;
                    Seek(Int64.MaxValue, SeekOrigin.Begin);
                    Position = oldPos;
                }

                return _length;
            }
        }

        public override long Position
        {
            get { return _position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin)
            {
                long diff;
                if (offset < Position)
                {
                    diff = offset;
                    // DiscardBufferedData is needed after moving the base stream, or the reader
                    // would hand back characters it had buffered from the old spot.
                    _reader.BaseStream.Position = 0;
                    _reader.DiscardBufferedData();
                    _position = 0;
                    StartingAddress = ReadAddress();
                    CurrentAddress = StartingAddress;
                    // Zero clears the padding target, so the first block after the rewind is
                    // parsed directly.
                    _nextAddress = 0;
                }
                else if (offset > Position)
                {
                    diff = offset - Position;
                }
                else
                {
                    return Position;
                }
                var buf = new byte[128];
                // read starts at Int32.MaxValue only so the test passes on the first pass; the
                // loop stops once diff reaches 0 or a Read returns 0 at the end.
                for (int read = Int32.MaxValue; 
                        diff > 0 && read > 0; 
                        diff -= read)
                {
                    read = Read(buf, 0, (int)Math.Min(diff, buf.Length));
                }
                return Position;
            }
            else if (origin == SeekOrigin.End)
                return Seek(Length - offset, SeekOrigin.Begin);
            else
                return Seek(Position + offset, SeekOrigin.Begin);
        }

        public override void Flush()
        {
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
