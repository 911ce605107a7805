namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// A Provisioning Data Pdu
    /// </summary>
    public class ProvisioningDataPdu : ImmutableProvisioningPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningDataPdu" /> class.
        /// </summary>
        /// <param name="payloadBytes">The provisioning data payload bytes.</param>
        public ProvisioningDataPdu(byte[] payloadBytes) : base(payloadBytes, ProvisioningPduType.Data)
        {
        }
    }
}
