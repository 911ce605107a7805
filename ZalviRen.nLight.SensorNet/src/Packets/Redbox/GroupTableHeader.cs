using ZalviRen.Utils.Iteration;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// This class represents the group table header that informs the receiver of what the group table  version is, what the record length is,
    /// and how many rows to expect in the group table
    /// </summary>
    public class GroupTableHeader : SimpleBinaryChunk
    {
        int _rowCount;

        public GroupTableHeader(byte[] payloadBytes) : base(payloadBytes)
        {
        }

        public GroupTableHeader(ArraySegment<byte> payloadSegment) : base(payloadSegment)
        {
        }

        public GroupTableHeader(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        /// <summary>
        /// This property gets the major revision number for the group table version
        /// </summary>
        public int MajorRevisionNumber { get { return this[0]; } }

        /// <summary>
        /// This property gets the minor revision number for the group table version
        /// </summary>
        public int MinorRevisionNumber { get { return this[1]; } }

        /// <summary>
        /// This property gets the record length in the group table message
        /// </summary>
        public int RecordLength { get { return this[2]; } }

        /// <summary>
        /// This property gets the row count that informs the receiver how many group table rows to expect
        /// </summary>
        public int RowCount { get { return _rowCount = this[3]; } }

        /// <summary>
        /// This utility method creates the group table header that contains all the information needed to tell the receiver what the group table version is,
        /// and how many rows to expect in the group table. This needs to be called as the first row of the group table
        /// </summary>
        /// <param name="rowCount">The total number of group rows required. The number included in the header should be one larger than the actual total
        /// that is required because this count needs to include itself.
        /// </param>
        /// <param name="majorVersion">The major revision version of the group table</param>
        /// <param name="minorVersion">The minor revision version of the group table</param>
        /// <param name="recLen">The record length for group table messages</param>
        public static GroupTableHeader FromValues(byte rowCount, byte majorVersion = 2, byte minorVersion = 0, byte recLen = 4)
        {
            // The order written here must match the indices read by the properties above.
            return new GroupTableHeader(new [] { majorVersion, minorVersion, recLen, rowCount });
        }
    }
}
