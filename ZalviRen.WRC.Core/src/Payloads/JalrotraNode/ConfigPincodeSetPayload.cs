/*
 * Builds a frame that sets a node's pincode, sending the passcode as four bytes after the
 * PincodeSet command byte.
 */
using System;

using ZalviRen.Utils.Validation;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class ConfigPincodeSetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.PincodeSet;

        private static byte[] ValidateAndConcatArguments(int passcode)
        {
            // The passcode is range-checked against 0 through 999999 before any bytes are built.
            ValidationHelper.ValidateNumberForOutOfRange(passcode, nameof(passcode), 0, 999999);
            // Uses the machine's byte order, which matches how Passcode reads the value back.
            return BitConverter.GetBytes(passcode);
        }
        public ConfigPincodeSetPayload(int passcode)
            : base(VendorModelCommandEnums.JalrotraNode.PincodeSet, ValidateAndConcatArguments(passcode)) { }

        public int Passcode => BitConverter.ToInt32(this.Data, 0);
    }
}
