/*
 * Parses the control pincode data reply, whose four data bytes hold the passcode as a 32-bit
 * integer.
 */
using System;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class ControlPincodeDataPayload : BasePayload
    {
        // Const fields
        private const int DataSize = 4;
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.ControlPincodeData;


        public ControlPincodeDataPayload(byte[] data)
            : base(VendorModelCommandEnums.JalrotraConfigurator.ControlPincodeData, data)
        {
            // The constructor takes the data without the command byte and needs exactly four
            // bytes.
            if (data.Length != DataSize)
            {
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
            }
        }

        public static bool TryParse(byte[] data, out ControlPincodeDataPayload payload)
        {
            payload = null;

            // Accepts only five bytes beginning with the ControlPincodeData command, then strips
            // that byte. Anything else, including null, returns false.
            if (data != null
                && data.Length == (DataSize + 1)
                && data[0] == (byte)ConfiguratorCommand)
            {
                payload = new ControlPincodeDataPayload(data.Skip(1).ToArray());
            }

            return payload != null;
        }

        // Properties
        public int Passcode => BitConverter.ToInt32(Data, 0);
    }
}
