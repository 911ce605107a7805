/*
 * Builds the request for a node's device flags: a frame of the DeviceFlagsGet command byte alone,
 * with no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class DeviceFlagsGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.DeviceFlagsGet;
        public DeviceFlagsGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.DeviceFlagsGet)
        { }
    }
}
