namespace ZalviRen.WRC.Core
{
    /// <summary>
    ///     A Provisioning Capabilites Pdu
    /// </summary>
    public class ProvisioningCapabilitiesPdu : ImmutableProvisioningPdu
    {
        /// <summary>
        /// Gets the number of elements.
        /// </summary>
        /// <value>
        /// The number of elements.
        /// </value>
        public int NumberOfElements => GetInt32(1);

        /// <summary>
        /// Gets the supported algorithms.
        /// </summary>
        /// <value>
        /// The supported algorithms.
        /// </value>
        public int SupportedAlgorithms => GetInt32(2, 2);

        /// <summary>
        /// Gets the type of the public key.
        /// </summary>
        /// <value>
        /// The type of the public key.
        /// </value>
        public int PublicKeyType => GetInt32(4);

        /// <summary>
        /// Gets the type of the static out of band.
        /// </summary>
        /// <value>
        /// The type of the static out of band.
        /// </value>
        public int StaticOobType => GetInt32(5);
        
        /// <summary>
        /// Gets the size of the output out of band.
        /// </summary>
        /// <value>
        /// The size of the output out of band.
        /// </value>
        public int OutputOobSize => GetInt32(6);

        /// <summary>
        /// Gets the output out of band action.
        /// </summary>
        /// <value>
        /// The output out of band action.
        /// </value>
        public int OutputOobAction => GetInt32(7, 2);

        /// <summary>
        /// Gets the input out of band size.
        /// </summary>
        /// <value>
        /// The input out of band size.
        /// </value>
        public int InputOobSize => GetInt32(9);

        /// <summary>
        /// Gets the input out of band action.
        /// </summary>
        /// <value>
        /// The input out of band action.
        /// </value>
        public int InputOobAction => GetInt32(10, 2);

        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningCapabilitiesPdu"/> class.
        /// </summary>
        /// <param name="payloadBytes">The payload bytes.</param>
        public ProvisioningCapabilitiesPdu(byte[] payloadBytes) : base(payloadBytes, ProvisioningPduType.Capabilities)
        {
        }
    }
}
