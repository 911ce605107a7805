/*
 * Reads firmware version fields from a reply payload at fixed offsets from the segment start.
 * Single-byte fields are read with Skip and Take, and two-byte fields are read little-endian.
 * Every property reads the underlying array directly and checks no bounds against the segment's
 * Count. The payload therefore needs at least 21 bytes after Segment.Offset, up to the end of
 * OadPCode at bytes 19 and 20.
 */
using System;
using System.Linq;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets.Adura
{
    /// <summary>
    /// Decodes a firmware version reply; fixed byte offsets from the start of the segment
    /// select each field.
    /// </summary>
    public class AduraGetFirmwareVersionResponse : AduraResponse
    {
        /// <summary>
        /// Offsets are added to Segment.Offset, so they count from the start of the payload
        /// within the underlying array.
        /// </summary>
        private enum _offsets
        {
            /// <summary>
            /// Two-byte fields cover their offset and the next byte: Build 8 to 9, PCode 12 to 13,
            /// Bootloader 15 to 16, BootloaderType 17 to 18 and OadPCode 19 to 20. Minor, Major and
            /// Revision are single bytes.
            /// </summary>
            Build = 8,
            Minor = 10,
            Major = 11,
            PCode = 12,
            Revision = 14,
            Bootloader = 15,
            BootloaderType = 17,
            OadPCode = 19,
        }

        public AduraGetFirmwareVersionResponse(byte[] payloadBytes) : base(payloadBytes) {}
        public AduraGetFirmwareVersionResponse(ArraySegment<byte> payloadSegment) : base(payloadSegment) {}
        public AduraGetFirmwareVersionResponse(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) {}

        protected AduraGetFirmwareVersionResponse(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public int Build {
            get
            {
                // Little-endian, so bytes 34 12 at offsets 8 and 9 give a Build of 0x1234, which
                // is 4660.
                return new LittleEndianBitConverter().ToUInt16(Segment.Array, Segment.Offset + (int) _offsets.Build);
            }
        }

        public int Minor
        {
            get
            {
                // Take(1).ToArray()[0] throws IndexOutOfRangeException when the array ends before
                // this offset.
                return Segment.Array.Skip(Segment.Offset + (int) _offsets.Minor).Take(1).ToArray()[0];
            }
        }

        public int Major
        {
            get
            {
                return Segment.Array.Skip(Segment.Offset + (int) _offsets.Major).Take(1).ToArray()[0];
            }
        }

        public int PCode
        {
            get
            {
                return new LittleEndianBitConverter().ToUInt16(Segment.Array, Segment.Offset + (int) _offsets.PCode);
            }
        }

        public int Revision
        {
            get
            {
                return Segment.Array.Skip(Segment.Offset + (int) _offsets.Revision).Take(1).ToArray()[0];
            }
        }

        public int BootloaderVersion
        {
            get
            {
                // Two bytes at offsets 15 and 16, read little-endian like Build.
                return new LittleEndianBitConverter().ToUInt16(Segment.Array, Segment.Offset + (int) _offsets.Bootloader);
            }
        }

        public int BootloaderType
        {
            get
            {
                return new LittleEndianBitConverter().ToUInt16(Segment.Array, Segment.Offset + (int) _offsets.BootloaderType);
            }
        }

        public int OadPCode
        {
            get
            {
                return new LittleEndianBitConverter().ToUInt16(Segment.Array, Segment.Offset + (int) _offsets.OadPCode);
            }
        }

    }
}
