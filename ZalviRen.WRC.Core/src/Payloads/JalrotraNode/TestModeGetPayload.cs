/*
 * Builds the request for a node's test mode: a frame with only the TestModeGet command byte and no
 * data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class TestModeGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.TestModeGet;
        public TestModeGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.TestModeGet)
        { }
    }
}
