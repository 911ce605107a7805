/*
 * Builds the request for a node's configuration GATT mode: a frame of the
 * JalrotraConfigGATTModeGet command byte alone, with no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class JalrotraConfigGATTModeGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.JalrotraConfigGATTModeGet;
        public JalrotraConfigGATTModeGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.JalrotraConfigGATTModeGet)
        {
        }
    }
}
