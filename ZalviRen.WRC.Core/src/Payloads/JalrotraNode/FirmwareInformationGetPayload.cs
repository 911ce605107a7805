/*
 * Builds the request for a node's firmware information: a frame holding only the
 * FirmwareInformationGet command byte, with no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class FirmwareInformationGetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.FirmwareInformationGet;
        public FirmwareInformationGetPayload()
            : base(VendorModelCommandEnums.JalrotraNode.FirmwareInformationGet)
        { }
    }
}
