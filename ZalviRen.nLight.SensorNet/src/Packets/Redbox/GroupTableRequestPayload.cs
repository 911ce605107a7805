/*
 * Builds group table request payloads, each made of a 2-byte offset, a 1-byte requested length and
 * optional data bytes. FromValues lays out one payload. FromGroupTable joins every payload of a
 * GroupTable into a single byte stream, cuts that stream into pieces of at most 30 bytes and
 * passes each piece to FromValues with its byte offset in the stream. The receiver can then place
 * each piece by its offset.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ZalviRen.nLight.SensorNet.Redbox;
    using ZalviRen.Utils.Bits;

    public class GroupTableRequestPayload : SimpleBinaryChunk
    {
        /// <summary>
        /// The header is 3 bytes: a 2-byte offset plus a 1-byte length. Data in a chunk never
        /// exceeds 30 bytes.
        /// </summary>
        public const int MaxChunkLength = 30;
        public const int OffsetByteLength = 2;
        private const int RequestedLengthByteLength = 1;
        public const int HeaderLength = OffsetByteLength + RequestedLengthByteLength;

        public GroupTableRequestPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public GroupTableRequestPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public GroupTableRequestPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        [CLSCompliant(false)]
        public static GroupTableRequestPayload FromValues(ushort offset, byte requestedLength, byte[] data = null)
        {
            // Only requestedLength is limited to 30. The length of data itself is not checked
            // here.
            if (requestedLength > MaxChunkLength)
            {
                throw new ArgumentException(string.Format("Requested length must be between 0 and {0} bytes.", MaxChunkLength));
            }

            var offsetBytes = BitHelper.UInt16ToBytes(offset);

            // A null or empty data array gives a 3-byte header-only payload, for example a read
            // request.
            bool containsData = data != null && data.Length != 0;

            int dataLength = containsData ? data.Length : 0;
            var payload = new byte[HeaderLength + dataLength];
            Array.Copy(offsetBytes, 0, payload, 0, OffsetByteLength); // 2
            payload[OffsetByteLength] = requestedLength; // 1

            if (containsData)
            {
                Array.Copy(data, 0, payload, HeaderLength, data.Length);
            }

            return new GroupTableRequestPayload(payload);
        }

        public static List<GroupTableRequestPayload> FromGroupTable(GroupTable groupTable)
        {
            var payloads = new List<GroupTableRequestPayload>();
            var groupTablePayloads = groupTable.GetPayloads().ToArray();

            // Copy over the bytes from the payloads into a single array
            var groupTableBytes = new byte[groupTablePayloads.Sum(p => p.Length)];
            // Each payload is copied in turn at a running offset, so the stream keeps the order
            // that GetPayloads returns.
            for (int i = 0, offset = 0; i < groupTablePayloads.Length; i++)
            {
                var payload = groupTablePayloads[i];
                var payloadBytes = payload.GetBytes();
                payloadBytes.CopyTo(groupTableBytes, offset);

                offset += payload.Length;
            }

            // Split the byte stream into groups of 30 and generate a payload for each.
            int numberOfChunks = (groupTableBytes.Length / MaxChunkLength) + (groupTableBytes.Length % MaxChunkLength == 0 ? 0 : 1);
            // For example, a 65-byte stream gives 3 chunks at offsets 0, 30 and 60, with lengths
            // 30, 30 and 5. An empty table gives zero chunks and an empty list.
            for (int i = 0; i < numberOfChunks; i++)
            {
                int offset = i * MaxChunkLength;
                int chunkLength = (i == (numberOfChunks - 1))
                    ? groupTableBytes.Length - offset
                    : MaxChunkLength;

                var chunk = new byte[chunkLength];

                Array.Copy(groupTableBytes, offset, chunk, 0, chunkLength);

                // The chunk length is at most 30, so the length check in FromValues always passes
                // here.
                payloads.Add(FromValues((ushort)offset, (byte)chunk.Length, chunk));
            }

            return payloads;
        }
    }
}
