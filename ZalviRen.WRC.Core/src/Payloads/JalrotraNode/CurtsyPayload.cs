/*
 * Builds a frame holding only the node's Curtsy command byte, with no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class CurtsyPayload : BasePayload
    {
        public CurtsyPayload()
            : base(VendorModelCommandEnums.JalrotraNode.Curtsy) { }
    }
}
