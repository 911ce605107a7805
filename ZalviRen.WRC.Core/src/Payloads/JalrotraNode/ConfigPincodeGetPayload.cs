/*
 * Builds the pincode request for a node: a frame with only the PincodeGet command byte and no
 * data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class ConfigPincodeGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.PincodeGet;
        public ConfigPincodeGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.PincodeGet)
        { }
    }
}
