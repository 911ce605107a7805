using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Devices;

namespace ZalviRen.nLight.SensorNet.Packets.Dali
{
    /// <summary>
    /// This represents a payload used when communcating with DALI switch packs (or DALI driver packs).
    /// </summary>
    public class WriteDriverMappingPayload : ImmutableBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance of <see cref="WriteDriverMappingPayload"/> with the specified values.
        /// </summary>
        /// <param name="payloadBytes">A byte array representing the write driver mapping payload.</param>
        public WriteDriverMappingPayload(byte[] payloadBytes) : base(payloadBytes, true) {}

        #endregion

        #region Methods

        /// <summary>
        /// Given a list of <see cref="DaliDriverOutputMapping"/>,
        /// create a <see cref="WriteDriverMappingPayload"/>.
        /// </summary>
        /// <param name="daliDriverOutputMappingList">
        /// List of <see cref="DaliDriverOutputMapping"/> to use for creation.
        /// </param>
        public static WriteDriverMappingPayload FromValues(List<DaliDriverOutputMapping> daliDriverOutputMappingList)
        {
            // Payload for assigning DALI zone devices is little odd in that the 0x01 has to start
            // at the beginning of the payload, but the driver# starts at the 2nd position.
            var buffer = new byte[33];

            // Byte 0 is the command, and the packed pairs start at byte 1.
            buffer[0] = 0x01;

            // OK, two mappings per byte location
            for (var i = 0; i < daliDriverOutputMappingList.Count; i += 2)
            {
                // Get off the ground, stay off the ground
                var bufferIndex = (i/2) + 1;
                // At most 32 bytes are available, which is 64 mappings; any beyond that are
                // dropped.
                if (bufferIndex >= buffer.Length)
                {
                    break;
                }
                var bytePartOne = (byte)daliDriverOutputMappingList[i].VirtualDeviceNumber;
                // An odd-length list leaves 0 in the high nibble of the last byte.
                var bytePartTwo = (byte) (i + 1 >= daliDriverOutputMappingList.Count ? 0 : daliDriverOutputMappingList[i + 1].VirtualDeviceNumber);
                // Values are not masked, so a virtual device number of 16 or more spills into the
                // other nibble.
                var byteComplete = (byte) ((bytePartTwo << 4) | bytePartOne);
                buffer[bufferIndex] = byteComplete;
            }

            return new WriteDriverMappingPayload(buffer);
        }

        #endregion
    }
}
