/*
 * Parses one node record reply: an index byte followed by the same UUID, address, device key,
 * element count and flags layout as the node add message, 37 bytes in all.
 */
using System;
using System.Linq;

using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class NodeDataPayload : BasePayload
    {
        private const int LengthOfUUID = 16;
        private const int LengthOfAddress = 2;
        private const int LengthOfDeviceKey = 16;

        private const int PositionOfIndex = 0;
        private const int PositionOfUUID = 1;
        /// <summary>
        /// Offsets are shifted by one for the index byte, so the address sits at 17, the device key
        /// at 19, elements at 35 and flags at 36.
        /// </summary>
        private const int PositionOfAddress = PositionOfUUID + LengthOfUUID;
        private const int PositionOfDeviceKey = PositionOfAddress + LengthOfAddress;
        private const int PositionOfElements = 35;
        private const int PositionOfFlags = 36;

        public const int DataSize = 37;

        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.NodeData;


        public NodeDataPayload(byte[] data)
            : base(VendorModelCommandEnums.JalrotraConfigurator.NodeData, data)
        {
            if (data.Length != DataSize)
            {
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
            }
        }

        // Static methods
        public static bool TryParse(byte[] data, out NodeDataPayload payload)
        {
            payload = null;

            // Raw input must be 38 bytes starting with the NodeData command. The command byte is
            // stripped before the constructor checks for 37.
            if (data != null
                && data.Length == (DataSize + 1)
                && data[0] == (byte)ConfiguratorCommand)
            {
                payload = new NodeDataPayload(data.Skip(1).ToArray());
            }

            return payload != null;
        }

        private static string ExtractStringFromData(byte[] data, int skip, int take)
        {
            return BitHelper.BytesToHex(data.Skip(skip).Take(take).ToArray());
        }

        // Properties
        public int Index => Data[PositionOfIndex];

        /// <summary>
        /// UUID and DeviceKey are hex of the raw bytes, with no reversal or Guid formatting.
        /// </summary>
        public string UUID => ExtractStringFromData(Data, PositionOfUUID, LengthOfUUID);

        /// <summary>
        /// As with node add, the two address bytes are reversed before UnicastAddress receives
        /// them.
        /// </summary>
        public UnicastAddress Address =>
            new UnicastAddress(Data.Skip(PositionOfAddress).Take(LengthOfAddress).Reverse().ToArray());

        public string DeviceKey => ExtractStringFromData(Data, PositionOfDeviceKey, LengthOfDeviceKey);
        public int NumElements => Data[PositionOfElements];
        public NodeAddFlag Flags => (NodeAddFlag)Data[PositionOfFlags];
    }
}
