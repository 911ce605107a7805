/*
 * Builds the request for a node's site identifier: a frame of the SiteIdentifierGet command byte
 * alone, with no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class SiteIdentifierGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.SiteIdentifierGet;

        public SiteIdentifierGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.SiteIdentifierGet)
        { }
    }
}
