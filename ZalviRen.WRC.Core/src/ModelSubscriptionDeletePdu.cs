namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Represents a Model Subscription Delete Pdu
    /// </summary>
    public class ModelSubscriptionDeletePdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelSubscriptionDeletePdu" /> class.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public ModelSubscriptionDeletePdu(ModelSubscriptionDeletePayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
