using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a GroupCrcPayload message on the SensorNet.
    /// </summary>
    public class GroupCrcPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="GroupCrcPayload(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Group Checksum information.</param>
        public GroupCrcPayload(byte[] payloadBytes) : base(payloadBytes) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="GroupCrcPayload(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Group Checksum information.</param>
        public GroupCrcPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="GroupCrcPayload(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Group Checksum information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public GroupCrcPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) { }

        /// <summary>
        /// A constructor that can be used to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Group Checksum information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        public GroupCrcPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) { }

        #endregion

        #region Methods

        /// <summary>
        /// Method to retrieve the <see cref="GroupId"/> associated with this payload.
        /// </summary>
        public GroupId GetGroupId()
        {
            // The group id takes bytes 0 and 1.
            return new GroupId(this.GetBytes(0, 2));
        }

        /// <summary>
        /// Method to retrieve the group crc associated with this payload.
        /// </summary>
        public string GetGroupCrc()
        {
            // The CRC is the hex of bytes 2 to 5.
            return BitHelper.BytesToHex(this.GetBytes(2, 4));
        }

        /// <summary>
        /// Used to create a GroupCrcPayload from the specified values.
        /// </summary>
        /// <param name="groupId">The value to use when constructing the payload.</param>
        /// <param name="crc">The group crc to use when constructing the payload.</param>
        public static GroupCrcPayload FromValues(GroupId groupId, byte[] crc)
        {
            var firstChunk = groupId.ToBytes();
            var payload = new byte[firstChunk.Length + crc.Length];
            firstChunk.CopyTo(payload, 0);
            // The CRC is copied to offset 2, so this assumes the group id converts to exactly 2
            // bytes.
            crc.CopyTo(payload, 2);
            return new GroupCrcPayload(payload);
        }

        #endregion 
    }
}
