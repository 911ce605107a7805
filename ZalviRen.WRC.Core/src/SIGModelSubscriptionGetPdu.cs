namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Represents a SIG Model Subscription Get Pdu
    /// </summary>
    public class SIGModelSubscriptionGetPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SIGModelSubscriptionGetPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public SIGModelSubscriptionGetPdu(SIGModelSubscriptionGetPayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
