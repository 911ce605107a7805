namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;
    using ZalviRen.WRC.Core.Payloads;

    /// <seealso cref="ZalviRen.WRC.Core.AccessPdu" />
    public class JalrotraMicrophonePdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JalrotraMicrophonePdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public JalrotraMicrophonePdu(BaseSIGPayload payload)
            : base(Opcode.JalrotraMicrophone, payload.Data)
        {
        }
    }
}
