namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Represents a Model Subscription Delete All Pdu
    /// </summary>
    public class ModelSubscriptionDeleteAllPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelSubscriptionDeleteAllPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public ModelSubscriptionDeleteAllPdu(ModelSubscriptionDeleteAllPayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
