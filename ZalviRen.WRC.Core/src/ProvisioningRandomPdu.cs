namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// A Provisioning Random Pdu
    /// </summary>
    public class ProvisioningRandomPdu : ImmutableProvisioningPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningRandomPdu"/> class.
        /// </summary>
        /// <param name="payloadBytes">The payload bytes.</param>
        public ProvisioningRandomPdu(byte[] payloadBytes) : base(payloadBytes,
            ProvisioningPduType.RandomData)
        {
        }
    }
}
