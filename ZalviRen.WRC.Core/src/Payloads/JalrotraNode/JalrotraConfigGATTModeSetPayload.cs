/*
 * Builds a frame that sets a node's configuration GATT mode, carrying the state as one byte after
 * the JalrotraConfigGATTModeSet command byte.
 */
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class JalrotraConfigGATTModeSetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.JalrotraConfigGATTModeSet;

        public JalrotraConfigGATTModeSetPayload(JalrotraConfigGATTState state)
            : base(VendorModelCommandEnums.JalrotraNode.JalrotraConfigGATTModeSet, new byte[] { (byte)state })
        {
        }
        /// <summary>
        /// Reads the state byte back out of the stored frame.
        /// </summary>
        public JalrotraConfigGATTState State => (JalrotraConfigGATTState)Data[0];
    }
}
