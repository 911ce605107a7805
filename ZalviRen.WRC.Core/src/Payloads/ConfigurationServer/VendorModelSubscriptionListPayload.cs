/*
 * Parses the reply that lists a vendor model's subscription addresses. TryParse checks the opcode
 * prefix and that the body is at least 7 bytes with an even remainder, then passes the body to the
 * constructor. The constructor repeats the check and throws otherwise. The fixed header holds the
 * status, the element address and a four-byte model id, followed by zero or more two-byte
 * addresses.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class VendorModelSubscriptionListPayload : BaseSIGPayload
    {
        /// <summary>
        /// Status byte, two-byte element address and four-byte model id. Everything after these is
        /// the address list.
        /// </summary>
        private const int DataSizeMin = 1 + 2 + 4;
        private static readonly Opcode PayloadOpcode = Opcode.ConfigVendorModelSubscriptionList;

        public VendorModelSubscriptionListPayload(byte[] data) : base(PayloadOpcode, data)
        {
            // An odd remainder would split an address, so it is rejected. A body of exactly 7
            // bytes is allowed and yields an empty list.
            if (data.Length < DataSizeMin || ((data.Length - DataSizeMin) % 2 != 0))
            {
                throw new ArgumentOutOfRangeException($"Data must be at least {DataSizeMin} bytes and must have valid address sizes");
            }
        }

        public static bool TryParse(byte[] data, out VendorModelSubscriptionListPayload payload)
        {
            var minOpcodeSize = PayloadOpcode.ToBytes().Length;
            payload = null;
            if (data != null
                && (data.Length >= (DataSizeMin + minOpcodeSize) && (((data.Length - DataSizeMin - minOpcodeSize) % 2) == 0))
                && data.Take(minOpcodeSize).SequenceEqual(PayloadOpcode.ToBytes()))
            {
                payload = new VendorModelSubscriptionListPayload(data.Skip(minOpcodeSize).ToArray());
            }
            return payload != null;
        }

        public ProfileStatusCode Status => (ProfileStatusCode)Data[0];
        public UnicastAddress ElementAddress => new UnicastAddress(Data.Skip(1).Take(2).Reverse().ToArray());
        /// <summary>
        /// Takes exactly the four model id bytes in stored order, so the address bytes after them
        /// are not included.
        /// </summary>
        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(3).Take(4).ToArray());

        public List<Address> Addresses
        {
            get
            {
                var addresses = new List<Address>();
                var addressesPayload = Data.Skip(DataSizeMin).ToArray();
                // For example, an 11-byte body leaves 4 bytes, which decode as two addresses, each
                // with its two bytes reversed.
                var numberOfAddresses = addressesPayload.Length / 2;
                for (int i = 0; i < numberOfAddresses; i++)
                {
                    addresses.Add(new Address(addressesPayload.Skip(2 * i).Take(2).Reverse().ToArray()));
                }
                return addresses;
            }
        }
    }
}
