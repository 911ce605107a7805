using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ZalviRen.nLight.SensorNet.Redbox
{
    /// <summary>
    /// The older table format: a header row, one row per device with its channel states, and a
    /// terminal row with CRC and timestamp.
    /// </summary>
    public class LegacyGroupTable
    {
        private class GroupTableDevice
        {
            public NetworkAddress NetworkAddress;
            public byte[] Channels;
            public bool IsBatteryOperated;
        }

        /// <summary>
        /// ID that the whole table is referenced by
        /// </summary>
        public readonly GroupId GroupId;

        /// <summary>
        /// Last known save time of this table
        /// </summary>
        public GroupTableTimestamp LastSaved { get; private set; }
        
        /// <summary>
        /// Backing CRC storage. You should use Crc instead!
        /// </summary>
        private byte[] _crc;

        /// <summary>
        /// Network address of the device designated as coordinator.
        /// </summary>
        public readonly NetworkAddress GroupCoordinatorAlias;

        /// <summary>
        /// CRC of this group table. Should never be null.
        /// </summary>
        public byte[] Crc
        {
            get
            {
                if (_crc == null)
                {
                    _crc = GetCrc();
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
        /// List of devices that belong to this group, the coordinator first.
        /// </summary>
        private List<GroupTableDevice> _devices = new List<GroupTableDevice>();

        public LegacyGroupTable(GroupId id, NetworkAddress groupCoordinatorAlias)
        {
            GroupId = id;
            GroupCoordinatorAlias = groupCoordinatorAlias;
        }

        /// <summary>
        /// Return the network address of the device designated as the group coordinator.
        /// </summary>
        public NetworkAddress GroupCoordinatorAddress
        {
            get
            {
                if (_devices.Count() == 0)
                    return null;

                return _devices[0].NetworkAddress;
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
        /// Add a device to the table.
        /// </summary>
        public void AddDevice(NetworkAddress address, byte[] channels, bool isBatteryOperated)
        {
            _devices.Add(new GroupTableDevice()
                {
                    NetworkAddress = address,
                    Channels = channels,
                    IsBatteryOperated = isBatteryOperated
                }
            );

            _crc = null;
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
            }
        }

        /// <summary>
        /// Reset the group table to its initial state.
        /// </summary>
        public void ClearDevices()
        {
            _devices = new List<GroupTableDevice>();
            _crc = null;
        }

        /// <summary>
        /// Reorder the group table so that the given address is at the beginning of the table.
        /// </summary>
        /// <param name="address"></param>
        public void SetGroupCoordinator(NetworkAddress address)
        {
            GroupTableDevice groupCoordinatorDevice = null;
            
            var other = new List<GroupTableDevice>();

            foreach (var device in _devices)
            {
                if (device.NetworkAddress == address)
                {
                    groupCoordinatorDevice = device;
                }
                else
                {
                    other.Add(device);
                }
            }

            if (groupCoordinatorDevice == null)
            {
                throw new ArgumentException("No device added with that network address", "address");
            }

            _devices = new List<GroupTableDevice>();
            _devices.Add(groupCoordinatorDevice);
            _devices.AddRange(other);

            _crc = null;
        }

        /// <summary>
        /// Returns packets to generate this table.
        /// </summary>
        public IEnumerable<SimpleBinaryChunk> GetPayloads()
        {
            var allNonTerminalBytes = new List<byte>();

            var headerPayload = LegacyGroupTableHeader.FromValues(this.GroupCoordinatorAlias, this.GroupId);
            // The first byte of each row is its index, which is kept out of the CRC.
            allNonTerminalBytes.AddRange(headerPayload.Skip(1));

            yield return headerPayload;
            
            for(int i = 0; i < _devices.Count; i++)
            {
                var device = _devices[i];
                // Device rows are numbered from 1 because row 0 is the header; the terminal row
                // takes the next index, _devices.Count + 1.
                var rowPayload = LegacyGroupTableDeviceRow.FromValues(i + 1, device.NetworkAddress, device.Channels, device.IsBatteryOperated);
                allNonTerminalBytes.AddRange(rowPayload.Skip(1));
                
                yield return rowPayload;
            }

            var crc = BitHelper.CalcCrcCcitt(allNonTerminalBytes.ToArray());
            var terminatingPayload = LegacyGroupTableTerminalRow.FromValues(_devices.Count + 1, crc);
            // Enumerating the payloads, including through Crc, refreshes LastSaved from the new
            // terminal row.
            this.LastSaved = terminatingPayload.Timestamp;

            yield return terminatingPayload;
        }

        private byte[] GetCrc()
        {
            var finalLine = GetPayloads().Last();
            return ((LegacyGroupTableTerminalRow)finalLine).Crc;
        }

        /// <summary>
        /// Determine whether the given chunk is the terminal one.
        /// </summary>
        public static bool IsTerminalRow(SimpleBinaryChunk payload)
        {
            if (payload.Length != 21)
                throw new ArgumentException("Group table payloads must contain 21 bytes", "payload");

            // A row counts as terminal if bit 0 of its last byte is set, or if every byte after
            // the index is 0xFF.
            if ((payload[20] & 1) > 0) //only certain bits are allowed to be set: bit 0 in this case
            {
                return true;
            }
            
            //Crc of 0xFFFF is illegal, so we can infer that it's the terminating packet
            return payload.GetBytes(1,20).All(b => b == 0xFF);
        }

        /// <summary>
        /// Instantiate a LegacyGroupTable from a list of legacy group table payloads.
        /// </summary>
        public static LegacyGroupTable FromPayloads(IEnumerable<SimpleBinaryChunk> payloads)
        {
            var enumerator = payloads.GetEnumerator();

            //The first row only contains the header
            enumerator.MoveNext();
            var header = new LegacyGroupTableHeader(enumerator.Current);
            var table = new LegacyGroupTable(header.GroupId, header.CoordinatorAlias);

            //Process all device rows
            enumerator.MoveNext();
            if (IsTerminalRow(enumerator.Current))
            {
                table.LastSaved = new LegacyGroupTableTerminalRow(enumerator.Current).Timestamp;
                return table;
            }
            var deviceRow = new LegacyGroupTableDeviceRow(enumerator.Current);
            table.AddDevice(deviceRow.NetworkAddress, deviceRow.Channels, deviceRow.IsBatteryPowered);

            // Rows after the terminal row are never read.
            while (enumerator.MoveNext())
            {
                //Stop when we reach the terminating packet
                if (IsTerminalRow(enumerator.Current))
                {
                    var terminatingRow = new LegacyGroupTableTerminalRow(enumerator.Current);
                    table.LastSaved = terminatingRow.Timestamp;
                    break;
                }

                deviceRow = new LegacyGroupTableDeviceRow(enumerator.Current);
                table.AddDevice(deviceRow.NetworkAddress, deviceRow.Channels, deviceRow.IsBatteryPowered);
            }

            return table;
        }
    }
}
