/*
 * Builds the node add message from a UUID, unicast address, device key, element count and flags,
 * checking each argument before packing them into 36 bytes. The reader properties slice the same
 * buffer back apart using the fixed offsets declared at the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Validation;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class NodeAddPayload : BasePayload
    {
        private const int LengthOfUUID = 16;
        private const int LengthOfAddress = 2;
        private const int LengthOfDeviceKey = 16;

        /// <summary>
        /// Offset 34 is 16 UUID bytes plus 2 address bytes plus 16 key bytes, and flags follow at
        /// 35.
        /// </summary>
        private const int PositionOfElements = 34;
        private const int PositionOfFlags = 35;

        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.NodeAdd;


        public NodeAddPayload(string uuid, UnicastAddress address, string deviceKey, int elements, NodeAddFlag flags)
            : base(VendorModelCommandEnums.JalrotraConfigurator.NodeAdd, ValidateAndConcatArguments(uuid, address,
                deviceKey, elements, flags))
        {
        }

        // Static methods
        private static string ExtractStringFromData(byte[] data, int skip, int take)
        {
            return BitHelper.BytesToHex(data.Skip(skip).Take(take).ToArray());
        }

        private static byte[] ValidateAndConcatArguments(string uuid, UnicastAddress address, string deviceKey,
            int elements, NodeAddFlag flags)
        {
            // The UUID must parse as a Guid, and null is rejected before TryParse is reached.
            if (uuid == null || !Guid.TryParse(uuid, out var _))
            {
                throw new ArgumentException("Invalid UUID: " + uuid);
            }

            // A null address or the unassigned address throws.
            if (address == null || address == UnicastAddress.UnassignedAddress)
            {
                throw new ArgumentException("Invalid Unicast Address: " + address);
            }

            // The key must be 32 characters, the hex length of the 16 bytes DeviceKey reads back.
            if (string.IsNullOrEmpty(deviceKey) || deviceKey.Length != 32)
            {
                throw new ArgumentException("Invalid Device Key: " + deviceKey);
            }

            // Elements must be 1 to 99 so that it fits the single byte written below.
            ValidationHelper.ValidateNumberForOutOfRange(elements, nameof(elements), 1, 99);

            var data = new List<byte>();

            data.AddRange(BitHelper.HexToBytes(uuid));
            // Address bytes are reversed here and reversed again in Address, so writer and reader
            // agree on order.
            data.AddRange(address.ToBytes().Reverse());
            data.AddRange(BitHelper.HexToBytes(deviceKey));
            data.Add((byte)elements);
            data.Add((byte)flags);

            return data.ToArray();
        }

        // Properties
        public string UUID => ExtractStringFromData(Data, 0, LengthOfUUID);

        public UnicastAddress Address =>
            new UnicastAddress(Data.Skip(LengthOfUUID).Take(LengthOfAddress).Reverse().ToArray());

        public string DeviceKey => ExtractStringFromData(Data, LengthOfUUID + LengthOfAddress, LengthOfDeviceKey);
        public int NumElements => Data[PositionOfElements];
        public NodeAddFlag Flags => (NodeAddFlag)Data[PositionOfFlags];
    }
}
