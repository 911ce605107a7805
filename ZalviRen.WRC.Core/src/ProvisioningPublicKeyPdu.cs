namespace ZalviRen.WRC.Core
{
    /// <summary>
    ///     A Provisioning Public Key Pdu
    /// </summary>
    public class ProvisioningPublicKeyPdu : ImmutableProvisioningPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningPublicKeyPdu"/> class.
        /// </summary>
        /// <param name="payloadBytes"></param>
        public ProvisioningPublicKeyPdu(byte[] payloadBytes) : base(payloadBytes,
            ProvisioningPduType.PublicKey)
        {
        }
    }
}
