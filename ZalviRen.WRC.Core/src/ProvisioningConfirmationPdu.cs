namespace ZalviRen.WRC.Core
{
    /// <summary>
    ///     A Provisioning Confirmation Pdu
    /// </summary>
    public class ProvisioningConfirmationPdu : ImmutableProvisioningPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningConfirmationPdu"/> class.
        /// </summary>
        /// <param name="payloadBytes">The payload bytes.</param>
        public ProvisioningConfirmationPdu(byte[] payloadBytes) : base(payloadBytes,
            ProvisioningPduType.Confirmation)
        {
        }
    }
}
