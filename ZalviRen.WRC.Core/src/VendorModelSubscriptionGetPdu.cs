namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Represents a Vendor Model Subscription Get Pdu
    /// </summary>
    public class VendorModelSubscriptionGetPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VendorModelSubscriptionGetPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public VendorModelSubscriptionGetPdu(VendorModelSubscriptionGetPayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
