/*
 * Builds the request for a node's registration confirmation: a frame of the
 * RegistrationConfirmationGet command byte alone, with no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class RegistrationConfirmationGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.RegistrationConfirmationGet;
        public RegistrationConfirmationGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.RegistrationConfirmationGet)
        { }
    }
}
