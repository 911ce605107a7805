using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;

    /// <summary>
    /// Represents a Config Node Reset Pdu
    /// </summary>
    public class ConfigNodeResetPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigNodeResetPdu" /> class.
        /// </summary>
        public ConfigNodeResetPdu()
            : base(new NodeResetPayload().Opcode, null)
        {
        }
    }
}
