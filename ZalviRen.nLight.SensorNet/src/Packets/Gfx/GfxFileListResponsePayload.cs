/*
 * Reads and builds a 4-byte payload: byte 0 is the virtual device count, the next 16 bits are a
 * per-scene existence mask, and byte 3 flags a custom JPG. Reading and writing the mask both go
 * through SimpleDataField(1, 0, 16), so both touch the same bits.
 */
using System;
using System.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.Gfx
{
    public class GfxFileListResponsePayload : ImmutableBinaryChunk
    {
        public GfxFileListResponsePayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public GfxFileListResponsePayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public GfxFileListResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected GfxFileListResponsePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public bool IsEmpty
        {
            get { return (Length == 0); }
        }

        public int GetVirtualDeviceCount()
        {
            return this[0];
        }

        public BitArray GetSceneExistenceBitMask()
        {
            return new SimpleDataField(1, 0, 16).ReadBitArray(Segment);
        }

        public bool GetCustomJpgExistence()
        {
            // Any non-zero byte counts as present, though FromValues writes only 0 or 1.
            return (this[3] > 0);
        }

        public bool GetSceneExistence(int sceneNumber)
        {
            // Scene numbers start at 1, so scene 1 is bit 0 of the mask.
            return GetSceneExistenceBitMask()[sceneNumber - 1];
        }

        public static GfxFileListResponsePayload FromValues(int virtualDeviceCount, BitArray sceneExistenceBitMask, bool customJpgExistence)
        {
            var payloadBytes = new byte[4];
            // The cast keeps the low 8 bits, so a count of 300 is stored as 44.
            payloadBytes[0] = (byte)virtualDeviceCount;
            new SimpleDataField(1, 0, 16).WriteToBytes(sceneExistenceBitMask, payloadBytes);
            payloadBytes[3] = (byte)(customJpgExistence ? 1 : 0);
            return new GfxFileListResponsePayload(payloadBytes, false);
        }
    }
}
