/*
 * Builds a frame that sets a node's test mode, carrying the state as one byte after the
 * TestModeSet command byte; State reads it back.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class TestModeSetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.TestModeSet;
        public TestModeSetPayload(TestModeState state)
            : base(VendorModelCommandEnums.JalrotraNode.TestModeSet, new byte[] { (byte)state })
        { }
        public TestModeState State => (TestModeState)Data[0];
    }
}
