/*
 * Builds a frame holding only the RestoreFactoryDefaultsToLigthingConfiguration command byte, with
 * no data.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class RestoreDefaultSettingsPayload : BasePayload
    {
        public RestoreDefaultSettingsPayload()
            : base(VendorModelCommandEnums.JalrotraNode.RestoreFactoryDefaultsToLigthingConfiguration)
        { }
    }
}
