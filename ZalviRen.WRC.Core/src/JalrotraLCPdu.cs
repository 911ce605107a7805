namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;
    using ZalviRen.WRC.Core.Payloads;

    /// <seealso cref="ZalviRen.WRC.Core.AccessPdu" />
    public class JalrotraLCPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JalrotraLCPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public JalrotraLCPdu(BaseSIGPayload payload)
            : base(Opcode.JalrotraLC, payload.Data)
        {
        }
    }
}
