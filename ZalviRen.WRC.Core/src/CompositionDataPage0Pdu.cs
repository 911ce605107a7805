namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Represents a Composition Data Get Pdu for page 0
    /// </summary>
    public class CompositionDataPage0Pdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompositionDataPage0Pdu" /> class.
        /// </summary>
        public CompositionDataPage0Pdu()
            : base(Opcode.ConfigCompositionDataGet, new CompositionDataGetPayload().Data)
        {
        }
    }
}
