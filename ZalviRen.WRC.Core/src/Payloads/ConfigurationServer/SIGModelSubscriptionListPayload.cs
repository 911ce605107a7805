/*
 * Parses the reply that lists a model's subscription addresses. TryParse checks the opcode prefix
 * and that the body is at least 5 bytes with an even remainder, then passes the body to the
 * constructor. The constructor repeats the check and throws otherwise. A fixed header of status,
 * element address and model id is followed by zero or more two-byte addresses, which Addresses
 * decodes on each read.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class SIGModelSubscriptionListPayload : BaseSIGPayload
    {
        /// <summary>
        /// Status byte, two-byte element address and two-byte model id. Every byte after these
        /// belongs to the address list.
        /// </summary>
        private const int DataSizeMin = 1 + 2 + 2;
        private static readonly Opcode PayloadOpcode = Opcode.ConfigSIGModelSubscriptionList;

        public SIGModelSubscriptionListPayload(byte[] data) : base(PayloadOpcode, data)
        {
            // An odd remainder would leave half an address, so it is rejected. A body of exactly 5
            // bytes is allowed and yields an empty list.
            if (data.Length < DataSizeMin || ((data.Length - DataSizeMin) % 2 != 0))
            {
                throw new ArgumentOutOfRangeException($"Data must be at least {DataSizeMin} bytes and must have valid address sizes");
            }
        }

        public static bool TryParse(byte[] data, out SIGModelSubscriptionListPayload payload)
        {
            var minOpcodeSize = PayloadOpcode.ToBytes().Length;
            payload = null;
            if (data != null
                && (data.Length >= (DataSizeMin + minOpcodeSize) && (((data.Length - DataSizeMin - minOpcodeSize) % 2) == 0))
                && data.Take(minOpcodeSize).SequenceEqual(PayloadOpcode.ToBytes()))
            {
                payload = new SIGModelSubscriptionListPayload(data.Skip(minOpcodeSize).ToArray());
            }
            return payload != null;
        }

        public ProfileStatusCode Status => (ProfileStatusCode)Data[0];
        public UnicastAddress ElementAddress => new UnicastAddress(Data.Skip(1).Take(2).Reverse().ToArray());
        /// <summary>
        /// The model id bytes are passed in stored order, whereas the addresses are reversed.
        /// </summary>
        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(3).Take(2).ToArray());

        /// <summary>
        /// Builds a new list on every read, so changing the returned list does not change the
        /// payload.
        /// </summary>
        public List<Address> Addresses
        {
            get
            {
                var addresses = new List<Address>();
                var addressesPayload = Data.Skip(DataSizeMin).ToArray();
                // For example, a 9-byte body leaves 4 address bytes. That gives two addresses,
                // from bytes 5–6 and 7–8, each reversed before decoding.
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
