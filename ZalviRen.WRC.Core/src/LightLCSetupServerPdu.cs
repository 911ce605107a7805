using ZalviRen.WRC.Core.Payloads;
using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// Represents a Light LC Setup Server Pdu
    /// </summary>
    public class LightLCSetupServerPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LightLCSetupServerPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public LightLCSetupServerPdu(BaseSIGPayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
