namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;
    using ZalviRen.WRC.Core.Payloads.JalrotraNode;

    /// <seealso cref="ZalviRen.WRC.Core.AccessPdu" />
    public class JalrotraNodePdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JalrotraNodePdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public JalrotraNodePdu(BasePayload payload)
            : base(Opcode.JalrotraNode, payload.GetBytes())
        {
        }
    }
}
