using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Text;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a group label for devices on the SensorNet.
    /// </summary>
    public class GroupLabelPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Group Label information.</param>
        public GroupLabelPayload(byte[] payloadBytes) : base(payloadBytes) {}
        
        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Group Label information.</param>
        public GroupLabelPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) {}

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Group Label information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public GroupLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) {}

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Group Label information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected GroupLabelPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {}

        #endregion

        #region Properties

        /// <summary>
        /// A <see cref="GroupId"/> instance that describes the group Id (always first two bytes of payload).
        /// </summary>
        public GroupId GroupId
        {
            // The group id takes the first two bytes, and the label starts at byte 2.
            get { return new GroupId(this.GetBytes(0, 2)); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the group label.
        /// </summary>
        public string GetGroupLabel()
        {
            // The label is read as up to 20 UTF-8 bytes starting at byte 2.
            return this.GetString(2, 20, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Creates a new <see cref="GroupLabelPayload"/> from the specified <see cref="GroupId"/> and group label.
        /// </summary>
        /// <param name="groupId">The groupId to use whe creating the payload.</param>
        /// <param name="groupLabel">The group label to use when creating the payload.</param>
        public static GroupLabelPayload FromValues(GroupId groupId, string groupLabel)
        {
            const int groupLabelMaxChars = 20;

            var groupIdBytes = groupId.ToBytes();
            // The label area is always 20 bytes and any unused bytes stay zero.
            var buffer = new byte[groupIdBytes.Length + groupLabelMaxChars];
            groupIdBytes.CopyTo(buffer, 0);
            // The UTF-8 byte length is capped at 20 so the label cannot overflow the buffer; a
            // null label throws here.
            System.Text.Encoding.UTF8.GetBytes(groupLabel, 0, groupLabel.GetUtf8CharCount(groupLabelMaxChars), buffer,
                groupIdBytes.Length);
            return new GroupLabelPayload(buffer);
        }

        #endregion
    }
}
