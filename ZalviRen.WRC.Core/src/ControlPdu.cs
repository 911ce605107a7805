namespace ZalviRen.WRC.Core
{
    using System.Linq;

    /// <summary>
    /// Represents an Opcode for the Control Pdu Network messages
    /// </summary>
    /// <seealso cref="ZalviRen.WRC.Core.BaseImmutablePdu" />
    public abstract class ControlPdu : BaseImmutablePdu
    {
        /// <summary>
        /// Gets the op code.
        /// </summary>
        /// <value>
        /// The op code.
        /// </value>
        public byte OpCode => PacketBytes[0];

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public byte[] Parameters => this.PacketBytes.Skip(1).ToArray();

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlPdu"/> class.
        /// </summary>
        /// <param name="opcode">The opcode.</param>
        /// <param name="parameters">The parameters.</param>
        public ControlPdu(byte opcode, byte[] parameters)
        {
            // Layout is a single opcode byte followed by the raw parameters; Parameters skips
            // exactly that one byte.
            this.PacketBytes.Add(opcode);
            // Parameters must not be null, since AddRange throws on null.
            this.PacketBytes.AddRange(parameters);
        }
    }
}
