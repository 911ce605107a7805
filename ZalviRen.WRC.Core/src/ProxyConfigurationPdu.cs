namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// Represents a Proxy Configuration Pdu
    /// </summary>
    /// <seealso cref="ZalviRen.WRC.Core.BaseImmutablePdu" />
    public abstract class ProxyConfigurationPdu : BaseImmutablePdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyConfigurationPdu"/> class.
        /// </summary>
        /// <param name="opcode">The opcode.</param>
        /// <param name="parameters">The parameters.</param>
        public ProxyConfigurationPdu(ProxyConfigurationOpcode opcode, byte[] parameters)
        {
            // The opcode takes one byte, so opcode values are limited to a byte.
            PacketBytes.Add((byte)opcode);
            // The parameters are appended as given and must not be null.
            PacketBytes.AddRange(parameters);
        }
    }
}
