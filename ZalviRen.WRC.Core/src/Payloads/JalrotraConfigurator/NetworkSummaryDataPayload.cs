/*
 * Parses the ten-byte network summary reply into a node count, a flags byte and two four-byte
 * CRCs.
 */
using System;
using System.Linq;

using ZalviRen.Utils.Bits;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class NetworkSummaryDataPayload : BasePayload
    {
        // Const fields
        private const int DataSize = 10;
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.NetworkSummaryData;


        public NetworkSummaryDataPayload(byte[] data)
            : base(VendorModelCommandEnums.JalrotraConfigurator.NetworkSummaryData, data)
        {
            if (data.Length != DataSize)
            {
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
            }
        }

        // Static methods
        public static bool TryParse(byte[] data, out NetworkSummaryDataPayload payload)
        {
            payload = null;

            // Input must be eleven bytes with the NetworkSummaryData command first. That byte is
            // dropped before the constructor checks for ten.
            if (data != null
                && data.Length == (DataSize + 1)
                && data[0] == (byte)ConfiguratorCommand)
            {
                payload = new NetworkSummaryDataPayload(data.Skip(1).ToArray());
            }

            return payload != null;
        }

        // Properties
        public int NumNodes => Data[0];
        public int Flags => Data[1];
        /// <summary>
        /// Bytes 2 to 5 and 6 to 9 become hex strings in wire order, without the reversal used for
        /// addresses.
        /// </summary>
        public string ConfiguratorCRC => BitHelper.BytesToHex(Data.Skip(2).Take(4).ToArray());
        public string SettingsCRC => BitHelper.BytesToHex(Data.Skip(6).Take(4).ToArray());
    }
}
