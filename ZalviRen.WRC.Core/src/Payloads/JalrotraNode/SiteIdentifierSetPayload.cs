/*
 * Builds a frame that sets a node's site identifier, sending the identifier's bytes in reverse
 * order after the SiteIdentifierSet command byte.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Ids;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class SiteIdentifierSetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.SiteIdentifierSet;
        public SiteIdentifierSetPayload(SiteIdentifier id)
            : base(VendorModelCommandEnums.JalrotraNode.SiteIdentifierSet, id.ToBytes().Reverse().ToArray())
        { }

        /// <summary>
        /// Reversing again restores the identifier's own byte order, so the value round-trips.
        /// </summary>
        public SiteIdentifier SiteIdentifier => new SiteIdentifier(this.Data.Reverse().ToArray());
    }
}
