/*
 * Builds the control pincode set message, carrying the passcode as four bytes.
 */
using System;

using ZalviRen.Utils.Validation;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class ControlPincodeDataSetPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.ControlPincodeDataSet;


        public ControlPincodeDataSetPayload(int passcode)
            : base(VendorModelCommandEnums.JalrotraConfigurator.ControlPincodeDataSet, ValidateAndConcatArguments(passcode))
        {
        }

        // Properties
        public int Passcode => BitConverter.ToInt32(Data, 0);

        // Methods
        private static byte[] ValidateAndConcatArguments(int passcode)
        {
            // Rejects passcodes outside 0 to 999999 before the base constructor receives any data.
            ValidationHelper.ValidateNumberForOutOfRange(passcode, nameof(passcode), 0, 999999);

            // GetBytes yields four bytes in machine byte order, which Passcode reads back with
            // ToInt32.
            return BitConverter.GetBytes(passcode);
        }
    }
}
