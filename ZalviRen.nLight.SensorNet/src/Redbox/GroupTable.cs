using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Utils.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Redbox
{
    /// <summary>
    /// Holds a header row, the device rows and a terminal CRC row, each RowSize bytes wide; a table
    /// with n devices therefore has n + 2 rows.
    /// </summary>
    public class GroupTable
    {
        public class InvalidGroupTableException : Exception
        {
            public InvalidGroupTableException(string message)
                : base(message)
            { }

            public InvalidGroupTableException(string message, Exception ex)
                : base(message, ex)
            { }
        }

        /// <summary>
        /// Byte length of rows in legacy group tables.
        /// </summary>
        public const int LegacyRowSize = 20;

        /// <summary>
        /// Major revision number.
        /// </summary>
        public const int MajorRevision = 2;

        /// <summary>
        /// Minor revision number.
        /// </summary>
        public const int MinorRevision = 0;

        /// <summary>
        /// Byte length of rows in modern group tables.
        /// </summary>
        public const int RowSize = 4;

        /// <summary>
        /// Group table header label.
        /// </summary>
        public GroupTableHeader Header { get; private set; }

        /// <summary>
        /// Group table footer / CRC.
        /// </summary>
        public GroupTableTerminalRow Footer { get; private set; }

        /// <summary>
        /// Total rows in this group table.
        /// </summary>
        public int RowCount
        {
            get
            {
                int count = 0;
                if (Header != null) count++;
                if (_devices != null) count += _devices.Count();
                if (Footer != null) count++;

                return count;
            }
        }

        /// <summary>
        /// Backing CRC storage. You should use Crc instead!
        /// </summary>
        private byte[] _crc;

        /// <summary>
        /// List of device rows.
        /// </summary>
        private List<GroupTableDeviceRow> _devices { get; set; } = new List<GroupTableDeviceRow>();

        /// <summary>
        /// Instantiate a blank group table
        /// </summary>
        private GroupTable()
        {
            AddHeader(GroupTable.MajorRevision, GroupTable.MinorRevision, GroupTable.RowSize, 1);
        }

        /// <summary>
        /// Instantiate a group table with some devices
        /// </summary>
        /// <param name="devices"></param>
        public GroupTable(List<GroupTableDeviceRow> devices)
        {
            // The header row count is devices + 2 to cover the header and footer rows; it is cast
            // to a byte when stored.
            AddHeader(GroupTable.MajorRevision, GroupTable.MinorRevision, GroupTable.RowSize, devices.Count() + 2);
            _devices = devices;

            AddFooter(Header, devices);
        }

        public List<GroupTableDeviceRow> GetDevices()
        {
            return _devices;
        }

        /// <summary>
        /// CRC of this group table. Should never be null.
        /// </summary>
        public byte[] Crc
        {
            get
            {
                // Setting _crc to null anywhere forces a recompute here, which also replaces
                // Footer with a row holding the new CRC.
                if (_crc == null)
                {
                    _crc = GetCrc();
                    Footer = GroupTableTerminalRow.FromValues(_crc);
                }

                return _crc;
            }
        }

        /// <summary>
        /// Capacity of this group
        /// </summary>
        public int DeviceCount
        {
            get
            {
                return _devices.Count();
            }
        }

        /// <summary>
        /// Total number of battery-operated devices in the group
        /// </summary>
        public int BatteryCount
        {
            get
            {
                return _devices.Where(d => d.IsBatteryOperated).Count();
            }
        }

        /// <summary>
        /// Total number of powered devices in the group
        /// </summary>
        public int PoweredCount
        {
            get
            {
                return _devices.Where(d => !d.IsBatteryOperated).Count();
            }
        }

        /// <summary>
        /// List of network addresses in this group
        /// </summary>
        public IEnumerable<NetworkAddress> NetworkAddresses()
        {
            foreach (var device in _devices)
            {
                yield return device.NetworkAddress;
            }
        }

        /// <summary>
        /// Determine if the device at the given network address is considered battery operated.
        /// </summary>
        public bool IsBatteryOperated(NetworkAddress address)
        {
            if (address == null) { throw new ArgumentNullException("address"); }

            var device = _devices.FirstOrDefault(d => d.NetworkAddress == address);
            if (device == null) { throw new IndexOutOfRangeException("No devices found with network address " + address); }

            return device.IsBatteryOperated;
        }

        /// <summary>
        /// Add the group table header.
        /// </summary>
        public void AddHeader(GroupTableHeader header)
        {
            AddHeader(
                header.MajorRevisionNumber, 
                header.MinorRevisionNumber, 
                header.RecordLength, 
                header.RowCount);
        }

        /// <summary>
        /// Add the group table header.
        /// </summary>
        public void AddHeader(int majorVersion, int minorVersion, int rowLength, int rowNums)
        {
            Header = GroupTableHeader.FromValues((byte)rowNums, (byte)majorVersion, (byte)minorVersion, (byte)rowLength);
            // A new header changes the bytes the CRC covers, so the cached CRC is dropped.
            _crc = null;
        }

        /// <summary>
        /// Add a device to the table.
        /// </summary>
        public void AddDevice(GroupTableDeviceRow deviceRow)
        {
            if (_devices == null)
            {
                _devices = new List<GroupTableDeviceRow>();
            }
            _devices.Add(deviceRow);
            _crc = null;
            if (Header != null)
            {
                AddHeader(Header.MajorRevisionNumber, Header.MinorRevisionNumber, Header.RecordLength, _devices.Count() + 2);
            }
        }

        /// <summary>
        /// Add a device to the table.
        /// </summary>
        public void AddDevice(NetworkAddress address, bool isBatteryOperated)
        {
            if (_devices == null)
            {
                _devices = new List<GroupTableDeviceRow>();
            }
            _devices.Add(GroupTableDeviceRow.FromValues(address, isBatteryOperated));
            _crc = null;
            if (Header != null)
            {
                AddHeader(Header.MajorRevisionNumber, Header.MinorRevisionNumber, Header.RecordLength, _devices.Count() + 2);
            }
        }

        /// <summary>
        /// Add the footer to the table.
        /// </summary>
        public void AddFooter(GroupTableHeader header, List<GroupTableDeviceRow> devices)
        {
            //Add the footer
            if (Footer == null)
            {
                var beginningAndDescriptorList = new List<byte>();
                beginningAndDescriptorList.AddRange(header);
                beginningAndDescriptorList.AddRange(CollectionHelper.FlattenList(devices.ToArray()));

                _crc = BitHelper.CalcCrcCcitt(beginningAndDescriptorList.ToArray());

                Footer = GroupTableTerminalRow.FromValues(_crc);
            }
        }

        /// <summary>
        /// Remove a device from the table.
        /// </summary>
        public void RemoveDevice(NetworkAddress address)
        {
            var index = _devices.FindIndex(d => d.NetworkAddress == address);
            if (index > -1)
            {
                _devices.RemoveAt(index);
                _crc = null;
                // Clearing the header makes GetPayloads rebuild it with the new device count.
                Header = null;
            }
        }

        /// <summary>
        /// Reset the group table to its initial state.
        /// </summary>
        public void ClearDevices()
        {
            _devices = new List<GroupTableDeviceRow>();
            _crc = null;
        }

        /// <summary>
        /// Reorder the group table so that the given address is at the beginning of the table.
        /// </summary>
        /// <param name="address"></param>
        public void SetGroupCoordinator(NetworkAddress address)
        {
            var groupCoordinatorDevice = _devices.FirstOrDefault(d => d.NetworkAddress == address);
            if (groupCoordinatorDevice == null)
            {
                throw new ArgumentException("No device added with that network address", "address");
            }

            var remainder = _devices.Where(d => d.NetworkAddress != address).ToList();

            // The coordinator must be the first device row; every row with that address is
            // collapsed into this single entry.
            _devices = new List<GroupTableDeviceRow>();
            _devices.Add(groupCoordinatorDevice);
            _devices.AddRange(remainder);

            _crc = null;
        }

        /// <summary>
        /// Returns logical chunks.
        /// </summary>
        public IEnumerable<SimpleBinaryChunk> GetPayloads()
        {
            var allNonTerminalBytes = new List<byte>();

            // Add the header, if we haven't yet generated one.
            if(Header == null)
            {
                AddHeader(
                    GroupTable.MajorRevision,
                    GroupTable.MinorRevision,
                    GroupTable.RowSize,
                    _devices.Count() + 2);
            }

            allNonTerminalBytes.AddRange(Header);

            yield return Header;

            foreach (var deviceRow in _devices)
            {
                allNonTerminalBytes.AddRange(deviceRow);
                yield return deviceRow;
            }

            // The CRC covers the header and every device row in the order they were yielded, but
            // not the terminal row.
            var crc = BitHelper.CalcCrcCcitt(allNonTerminalBytes.ToArray());
            var terminatingRow = GroupTableTerminalRow.FromValues(crc);

            yield return terminatingRow;
        }

        private byte[] GetCrc()
        {
            // Runs the whole payload sequence just to read the CRC from its final, terminal row.
            var finalLine = GetPayloads().Last();
            return ((GroupTableTerminalRow)finalLine).Crc;
        }

        /// <summary>
        /// Determine whether the given chunk is the terminal one.
        /// </summary>
        public static bool IsTerminalRow(SimpleBinaryChunk payload)
        {
            return IsTerminalRow(payload.GetBytes());
        }

        public static bool IsTerminalRow(byte[] payload)
        {
            if (payload.Length != 4)
                throw new ArgumentException("Group table payloads must contain 4 bytes", "payload");

            // Only bit 0 of the last byte marks the terminal row, which is how FromPayloads tells
            // the footer from a device row.
            return (payload[3] & 1) > 0; //only certain bits are allowed to be set: bit 0 in this case
        }

        /// <summary>
        /// Instantiate a GroupTable from a list of ReadGroupTableResponsePayloads.
        /// </summary>
        public static GroupTable FromPayloads(IEnumerable<ReadGroupTableResponsePayload> payloads)
        {
            var sortedPayloads = payloads.OrderBy(p => p.ChunkOffset);

            var row = new byte[4];

            var table = new GroupTable();
            
            foreach (var payload in sortedPayloads)
            {
                // overall is the absolute byte position in the table, so overall % 4 places each
                // byte in its row even when a chunk starts or ends mid-row.
                int overall = payload.ChunkOffset;
                for (int i = 0; i < payload.ChunkLength; i++)
                {
                    int offset = overall % 4;
                    row[offset] = payload.ChunkData[i];

                    //Time to move to the next row
                    if (offset == 3)
                    {
                        //Header or footer
                        if (overall < 4)
                        {
                            table.Header = new GroupTableHeader(row);
                        }
                        else if (IsTerminalRow(row))
                        {
                            table.Footer = new GroupTableTerminalRow(row);
                            //We've obtained all the data we need
                        }
                        else //device row
                        {
                            // Device rows are added directly so the parsed header is kept, and the
                            // cached CRC is reset so it is recomputed from the parsed rows rather
                            // than taken from the footer.
                            table._devices.Add(new GroupTableDeviceRow(row));
                            table._crc = null;
                        }

                        row = new byte[4];
                    }
                    overall++;
                }
            }

            // Newer group tables contain a 4-byte terminal row, but legacy group tables contain a 20-byte terminal row. 
            // If we encounter a group table that doesn't match up with the heuristics we look for in a normal group table, 
            // we'll try interpreting it as a legacy group table and see if we get a valid result.
            if(IsTableValid(table) == false)
            {
                var legacyDataPayloads = new List<byte>();
                foreach (var payload in sortedPayloads)
                {
                    legacyDataPayloads.AddRange(payload.ChunkData);
                }

                return FromLegacyData(legacyDataPayloads); // will throw InvalidGroupTableException if data content is invalid
            }                

            return table;
        }

        /// <summary>
        /// Test a group table to determine if it's been built correctly.
        /// </summary>
        private static bool IsTableValid(GroupTable table)
        {
            // Compares rows actually parsed with the row count the header declares, plus the
            // expected revision and record length; a legacy table read as four-byte rows fails at
            // least one of these.
            return table.RowCount == table.Header.RowCount
                && table.Header.MajorRevisionNumber == GroupTable.MajorRevision
                && table.Header.MinorRevisionNumber == GroupTable.MinorRevision
                && table.Header.RecordLength == GroupTable.RowSize;
        }
        
        /// <summary>
        /// Instantiate a GroupTable from the legacy data format.
        /// </summary>
        private static GroupTable FromLegacyData(List<byte> data)
        {
            // Needs a whole number of 20-byte rows and at least three of them; for example 60
            // bytes gives rows 0, 1 and 2.
            if (data.Count % GroupTable.LegacyRowSize != 0 || data.Count / GroupTable.LegacyRowSize < (3)) //must be at least 3 rows: [0] is header, [1] is network address row, final row is footer
            {
                throw new InvalidGroupTableException("Invalid group table data: " + BitHelper.BytesToHex(data.ToArray()));
            }

            var rowCount = data.Count / GroupTable.LegacyRowSize;
            
            var devices = new List<GroupTableDeviceRow>();
            
            var payloads = new List<SimpleBinaryChunk>();

            byte[] crc = new byte[2];

            var crcInput = new List<byte>();
            
            for (int i = 0; i < rowCount; i++)
            {
                // Legacy group table rows contain the network address, the channel states and the dithering time, each stored LSB first.
                var legacyRowData = data.GetRange(i * GroupTable.LegacyRowSize, GroupTable.LegacyRowSize);

                var networkAddressData = legacyRowData.GetRange(0, 2); // first 2 bytes are the network address
                var channelData = legacyRowData.GetRange(2, 16); // next 16 bytes are the binary state of every channel
                var ditheringTimeData = legacyRowData.GetRange(18, 2); // last two bytes are ditherin time

                // Data is stored as LSB first, so need to reverse the ordering
                networkAddressData.Reverse();
                channelData.Reverse();
                ditheringTimeData.Reverse();

                var rowPayload = networkAddressData.Concat(channelData).Concat(ditheringTimeData).ToList();
                // Prefixes the row index so each chunk is 21 bytes, the length
                // LegacyGroupTable.IsTerminalRow requires.
                rowPayload.Insert(0, (byte)i);

                // Add the current row to the list of packet payloads we'll parse into a legacy group table
                payloads.Add(new SimpleBinaryChunk(rowPayload.ToArray()));

                // Last chunk is the packet CRC
                if (i == rowCount - 1)
                {
                    crc = BitHelper.CalcCrcCcitt(crcInput.ToArray());

                    break;
                }
                else
                {
                    // The CRC covers every row but the last, without the index byte, matching how
                    // LegacyGroupTable.GetPayloads builds its CRC.
                    crcInput.AddRange(rowPayload.Skip(1));
                }

                // If it's not the first or last row, it's a full group table device row
                if (i != 0)
                {
                    // Builds a four-byte device row from the reversed address and dithering-time
                    // bytes; the channel bytes are dropped.
                    devices.Add(new GroupTableDeviceRow(networkAddressData.Concat(ditheringTimeData).ToArray()));
                }
            }

            // Convert the payload list into a legacy group table, then verify its CRC against the calculated one
            var tempTable = LegacyGroupTable.FromPayloads(payloads);

            // Compares the CRC worked out from the rows with the one LegacyGroupTable computes
            // from the same chunks.
            if (crc.SequenceEqual(tempTable.Crc) == false)
            {
                 throw new InvalidGroupTableException("Invalid group table CRC: expected " + BitHelper.BytesToHex(crc) + ", read " + BitHelper.BytesToHex(tempTable.Crc));
            }

            // convert the data into a GroupTable object
            return new GroupTable(devices);
        }
    }
}
