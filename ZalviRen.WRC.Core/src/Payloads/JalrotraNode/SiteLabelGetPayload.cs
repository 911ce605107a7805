/*
 * Builds the request for a node's site label: a frame with only the SiteLabelGet command byte and
 * no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class SiteLabelGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.SiteLabelGet;
        public SiteLabelGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.SiteLabelGet)
        { }
    }
}
