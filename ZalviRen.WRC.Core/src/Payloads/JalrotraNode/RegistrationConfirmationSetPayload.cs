/*
 * Builds a frame that sets a node's registration confirmation, carrying the state as one byte
 * after the RegistrationConfirmationSet command byte.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class RegistrationConfirmationSetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.RegistrationConfirmationSet;

        public RegistrationConfirmationSetPayload(RegistrationConfirmedState state)
            : base(VendorModelCommandEnums.JalrotraNode.RegistrationConfirmationSet, new byte[] { (byte)state })
        { }

        /// <summary>
        /// Reads the state byte back out of the stored frame.
        /// </summary>
        public RegistrationConfirmedState State => (RegistrationConfirmedState)Data[0];
    }
}
