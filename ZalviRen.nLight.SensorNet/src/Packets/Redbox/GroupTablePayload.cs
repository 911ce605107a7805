using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Utils.Bits;
using System;
using System.Linq;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// One 21-byte group table row. Byte 0 is the row index, so row 0 carries the group id and a
    /// terminal row carries the CRC and timestamp. Other rows carry a device's address, tracking
    /// channels and battery flag.
    /// </summary>
    public class GroupTablePayload : ImmutableBinaryChunk
    {
        const int tableMaxRows = 126;
        const int rowLength = 21;
        const byte terminalBitValue = 1;

        //-- Group Id --------------------------------------------------------
        const int groupIdOffset = 17;
        /// <summary>
        /// The group id sits in bytes 17-18, inside the area that device rows use for channels
        /// 3-18.
        /// </summary>
        const int groupIdLength = 2;

        //-- Index -----------------------------------------------------------
        const int rowIndexOffset = 0;

        //-- Terminal bit ----------------------------------------------------
        const int terminalBitOffset = 20;

        //-- Network Address ------------------------------------------------
        const int networkAddrOffset = 1;
        /// <summary>
        /// Bytes 1-2 hold the device address on device rows and the CRC on the terminal row. Which
        /// one applies depends on byte 20.
        /// </summary>
        const int networkAddrLength = 2;

        //-- CRC ------------------------------------------------
        const int crcOffset = 1;
        const int crcLength = 2;

        //-- Battery Operated ------------------------------------------------
        const int batteryPoweredOffset = 20;

        //-- Channels ------------------------------------------------
        const int channelOffset = 3;
        /// <summary>
        /// Channels take bytes 3-18. On the terminal row the same start holds the 3-byte timestamp.
        /// </summary>
        const int channelLength = 16;

        //-- Timestamp ------------------------------------------------
        const int timeStampOffset = 3;

        /// <summary>
        /// 20 bytes, one row minus its index byte.
        /// </summary>
        byte[] nullRow = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        public GroupTablePayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public GroupTablePayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public GroupTablePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }
        protected GroupTablePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        /// <summary>
        /// This property gets the row index for the message
        /// </summary>
        public int RowIndex { get { return this[rowIndexOffset]; } }

        /// <summary>
        /// This property is set for the last message in the Group Table message sequence
        /// </summary>
        public bool IsTerminalRow { get { return this[terminalBitOffset] == 0x01; } }

        /// <summary>
        /// This property indicates if the row in the list is all 0xFF
        /// </summary>
        public bool IsNullRow { get { return nullRow.SequenceEqual(this.Skip(1)); } }

        /// <summary>
        /// This property gets the Group Id for the group table. Only the first row contains the group id.
        /// All other rows contain 0xFF to signify that the group is intended for all nDWE/nGWE devices
        /// </summary>
        public GroupId GroupId { get { if (RowIndex == 0) return new GroupId(GetBytes(groupIdOffset, groupIdLength)); return null; } }

        /// <summary>
        /// This property gets the network address of a device in the group table
        /// </summary>
        public NetworkAddress NetworkAddress { get { if (!IsTerminalRow) return new NetworkAddress(GetBytes(networkAddrOffset, networkAddrLength)); return null; } }

        /// <summary>
        /// This property gets the crc for the terminal row of the group table.
        /// </summary>
        public string Crc { get { if (IsTerminalRow) return BitHelper.BytesToHex(GetBytes(crcOffset, crcLength)); return null; } }

        /// <summary>
        /// This property gets the timestamp for the terminal row of the group table
        /// </summary>
        public GroupTableTimestamp Timestamp { get { if (IsTerminalRow) return GroupTableTimestamp.FromBytes(GetBytes(timeStampOffset, 3)); return null; } }

        /// <summary>
        /// This property indicates if the device is running on battery or external power
        /// </summary>
        public bool IsBatteryPowered { get { return this[batteryPoweredOffset] == 0x02; } }

        /// <summary>
        /// This property gets the tracking channels used to locate individual devices
        /// </summary>
        public byte[] Channels
        {
            get
            {
                var bytes = new byte[channelLength];
                // Row 0 reports all zero channels, because its bytes 17-18 hold the group id.
                if(RowIndex > 0)
                {
                    Array.Copy(this.ToArray(), 3, bytes, 0, channelLength);
                }

                return bytes;
            }
        }

        /// <summary>
        /// This utility method creates the group table message payload
        /// </summary>
        /// <param name="rowIndex">The group table row index. This will start at 1 and increment for each mesage</param>
        /// <param name="networkAddress">The network address of the the device</param>
        /// <param name="trackingChannels">The tracking channels used for location of the device</param>
        /// <param name="isBatteryPowered">Indicates if the device is battery or externally powered</param>
        public static GroupTablePayload FromValues(int rowIndex, NetworkAddress networkAddress, byte[] trackingChannels, BatteryPowered isBatteryPowered)
        {
            // Device rows use indices 1 to 126. Index 0 is reserved for the group id row.
            if (rowIndex <= 0 || rowIndex > tableMaxRows)
            {
                throw new ArgumentException("Row index must not be less than or equal to 1 and no greater than 126");
            }

            // Shorter channel arrays are allowed, and the unused channel bytes stay zero.
            if (trackingChannels.Length > channelLength)
            {
                throw new ArgumentException("Tracking channels must not exceed 16");
            }

            var bytes = new byte[rowLength];
            var netAddrBytes = networkAddress.ToBytes();

            bytes[rowIndexOffset] = (byte)rowIndex;
            bytes[networkAddrOffset] = netAddrBytes[0];
            bytes[networkAddrOffset + 1] = netAddrBytes[1];
            // The battery value is written into the same byte that marks terminal rows. A value of
            // 1 would make this row read as terminal.
            bytes[batteryPoweredOffset] = (byte)isBatteryPowered;

            Array.Copy(trackingChannels.ToArray(), 0, bytes, channelOffset, trackingChannels.Length);

            return new GroupTablePayload(bytes);
        }

        /// <summary>
        /// This utility method creates the payload for the first row to include the group id.
        /// This message is to be sent before any of the devices that are to be added are sent. This allows the group table
        /// size to be calculated from the receiver so no need to send the terminal row. For group table broadcast message
        /// this message should always be used so that all the devices that are targeted with the group table broadcast 
        /// can calculate the crc before receiving the device rows
        /// </summary>
        /// <param name="networkAddress">The network address of the device the messaage is being sent to</param>
        /// <param name="groupId">The group id that is to be associated with the group table</param>
        public static GroupTablePayload FromValues(NetworkAddress networkAddress, GroupId groupId)
        {
            // Index 0 together with bytes 17-18 form the group id row. The channels and byte 20
            // stay zero, so it is neither terminal nor battery-powered.
            var bytes = new byte[rowLength];
            var netAddrBytes = networkAddress.ToBytes();
            var groupIdBytes = groupId.ToBytes();

            bytes[rowIndexOffset] = (byte)0;
            bytes[networkAddrOffset] = netAddrBytes[0];
            bytes[networkAddrOffset + 1] = netAddrBytes[1];
            bytes[groupIdOffset] = groupIdBytes[0];
            bytes[groupIdOffset + 1] = groupIdBytes[1];
            return new GroupTablePayload(bytes);
        }

        /// <summary>
        /// This utility method creates the terminal portion of the group table. It is just used to signify the
        /// end of the group table message and to provide a crc that the receiver can use to ensure all messages
        /// were received.
        /// </summary>
        /// <param name="rowIndex">The current row index of the terminal row.</param>
        /// <param name="crc">The crc to be included into the group table terminal row</param>
        public static GroupTablePayload MakeTerminalRow(int rowIndex, string crc)
        {
            // Four hex characters decode to the two CRC bytes at offsets 1-2.
            if (crc.Length != 4)
            {
                throw new ArgumentException("CRC must be 4 hex chars");
            }

            var bytes = new byte[rowLength];
            var crcBytes = BitHelper.HexToBytes(crc);
            // The timestamp is taken at construction time. Two calls with the same arguments can
            // therefore differ.
            var timeStampBytes = GroupTableTimestamp.Now().ToBytes();

            bytes[rowIndexOffset] = (byte)rowIndex;
            bytes[crcOffset] = crcBytes[0];
            bytes[crcOffset + 1] = crcBytes[1];
            bytes[timeStampOffset] = timeStampBytes[0];
            bytes[timeStampOffset + 1] = timeStampBytes[1];
            bytes[timeStampOffset + 2] = timeStampBytes[2];
            bytes[terminalBitOffset] = terminalBitValue;

            return new GroupTablePayload(bytes);
        }

        /// <summary>
        /// This utility method copies group table rows and adjusts the row index to the passed in value
        /// </summary>
        /// <param name="rowIndex">The row index to be assigned to the group table row being created</param>
        /// <param name="groupTablePayload">The group table row data to be copied to the new row.</param>
        public static GroupTablePayload FromValues(int rowIndex, GroupTablePayload groupTablePayload)
        {
            // This accepts 0 to 127, wider than the 1-126 used for device rows. A 0 turns the copy
            // into a group id row.
            if (rowIndex < 0 || rowIndex > 127) throw new ArgumentException("Row index must not be less than or equal to 0 and no greater than 127");

            var bytes = new byte[rowLength];

            // copy everything after the row index
            Buffer.BlockCopy(groupTablePayload.GetBytes(), 1, bytes, 1, bytes.Count() - 1);
            bytes[rowIndexOffset] = (byte)rowIndex;

            return new GroupTablePayload(bytes);
        }
    }
}
