/*
 * Reads and builds a payload of 16-bit checksums: one per scene, then one for the virtual devices.
 * A 20-byte payload is the legacy layout, read and written little-endian, with the virtual-devices
 * value at byte 16. Any other length is big-endian, with that value at byte 32. GetCrc chooses the
 * byte order from the length on each read, and FromValues chooses the same layout from how many
 * scene values it gets.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using System;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.Packets.Gfx
{
    public class GfxCrcResponsePayload : ImmutableBinaryChunk
    {
        public GfxCrcResponsePayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public GfxCrcResponsePayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public GfxCrcResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        /// <summary>
        /// FromValues uses this constructor to pass false for the base's untrustedInputSource flag;
        /// the public constructors pass true.
        /// </summary>
        protected GfxCrcResponsePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public bool IsEmpty
        {
            get { return (Length == 0); }
        }

        private bool IsLegacyFormat
        {
            get { return (Length == 20); }
        }

        private static EndianBitConverter GetConverter(bool isLegacy)
        {
            if (isLegacy)
            {
                return BitHelper.LittleEndian;
            }
            else
            {
                return BitHelper.BigEndian;
            }
        }

        private int GetCrc(int offset)
        {
            return GetConverter(IsLegacyFormat).ToUInt16(Segment.Array, Segment.Offset + offset);
        }

        public int GetVirtualDevicesCrc()
        {
            {
                return GetCrc((IsLegacyFormat ? 16 : 32));
            }
        }

        public int GetSceneCrc(int sceneNumber)
        {
            // Scene numbers start at 1, so scene 1 reads bytes 0-1 and scene 3 reads bytes 4-5.
            return GetCrc((sceneNumber - 1) * 2);
        }

        public static GfxCrcResponsePayload FromValues(int[] sceneChecksums, int virtualDevicesChecksum, int legacyPresetsChecksum = 0)
        {
            bool isLegacyFormat = (sceneChecksums.Length == 8);
            var converter = GetConverter(isLegacyFormat);
            // A legacy payload carries one more value after the virtual-devices checksum. That
            // gives 8 + 2 = 10 values and 20 bytes, the length IsLegacyFormat looks for. Otherwise
            // 16 scene values plus one give 34 bytes, with the virtual-devices value at byte 32.
            var args = new IList<int>[] {
                sceneChecksums, 
                isLegacyFormat ? new[] { virtualDevicesChecksum, legacyPresetsChecksum } : new[] {virtualDevicesChecksum}
            };
            var flattenedArray = CollectionHelper.FlattenList(args);
            var bytes = new byte[flattenedArray.Length * 2];
            for (int i = 0; i < flattenedArray.Length; i++)
            {
                // The cast keeps only the low 16 bits, so 0x12345 is written as 0x2345.
                converter.CopyBytes((ushort)flattenedArray[i], bytes, (i * 2));
            }

            return new GfxCrcResponsePayload(bytes, false);
        }
    }
}
