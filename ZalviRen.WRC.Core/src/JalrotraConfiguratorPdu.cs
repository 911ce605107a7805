namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;
    using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator;

    /// <seealso cref="ZalviRen.WRC.Core.AccessPdu" />
    public class JalrotraConfiguratorPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JalrotraConfiguratorPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public JalrotraConfiguratorPdu(BasePayload payload)
            : base(Opcode.JalrotraConfigurator, payload.GetBytes())
        {
        }
    }
}
