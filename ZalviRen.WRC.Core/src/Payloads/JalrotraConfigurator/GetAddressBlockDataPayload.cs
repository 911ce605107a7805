/*
 * Parses the address block reply, whose three data bytes are a two-byte starting unicast address
 * and a one-byte count. It expands them into the list of consecutive addresses the block covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalviRen.WRC.Core.Addresses;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class GetAddressBlockDataPayload : BasePayload
    {
        // Const fields
        private const int DataSize = 3;
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.GetAddressBlockData;


        public GetAddressBlockDataPayload(byte[] data)
            : base(VendorModelCommandEnums.JalrotraConfigurator.GetAddressBlockData, data)
        {
            if (data.Length != DataSize)
            {
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
            }
        }

        // Static methods
        public static bool TryParse(byte[] data, out GetAddressBlockDataPayload payload)
        {
            payload = null;

            // Only four bytes starting with the GetAddressBlockData command pass. The command byte
            // is dropped before the constructor checks for three.
            if (data != null
                && data.Length == (DataSize + 1)
                && data[0] == (byte)ConfiguratorCommand)
            {
                payload = new GetAddressBlockDataPayload(data.Skip(1).ToArray());
            }

            return payload != null;
        }

        // Properties
        public UnicastAddress StartingAddress => new UnicastAddress(Data.Take(2).Reverse().ToArray());

        /// <summary>
        /// The count is one byte, so a block holds at most 255 addresses.
        /// </summary>
        public int NumberOfAddresses => Data[2];

        public List<UnicastAddress> Addresses
        {
            get
            {
                // Builds a new list on each read. A start index of 0x0010 with a count of 3 gives
                // indices 0x0010, 0x0011 and 0x0012, and a count of 0 gives an empty list.
                var startingAddressIndex = StartingAddress.Index;
                var list = new List<UnicastAddress>();
                for (var i = 0; i < NumberOfAddresses; i++)
                {
                    list.Add(new UnicastAddress(startingAddressIndex + i));
                }

                return list;
            }
        }
    }
}
