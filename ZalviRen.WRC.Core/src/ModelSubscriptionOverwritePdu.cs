namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Opcode and data both come from the payload; this type adds no bytes of its own.
    /// </summary>
    public class ModelSubscriptionOverwritePdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelSubscriptionOverwritePdu" /> class.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public ModelSubscriptionOverwritePdu(ModelSubscriptionOverwritePayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
