namespace ZalviRen.WRC.Core
{
    using ZalviRen.Utils.Collections;
    using ZalviRen.Utils.Validation;
    using ZalviRen.WRC.Core.Models.Mesh;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents a payload class to prepare for transport layer processing
    /// </summary>
    public abstract class AccessPdu : BaseImmutablePdu
    {
        /// <summary>
        /// The access pdu maximum length
        /// </summary>
        private const int AccessPduMaxLength = 380;

        /// <summary>
        /// The length of the opcode
        /// </summary>
        private readonly int _opcodeLength;

        /// <summary>
        /// Gets the opcode bytes.
        /// </summary>
        /// <value>
        /// The opcode bytes.
        /// </value>
        public byte[] OpcodeBytes => PacketBytes.GetRange(0, _opcodeLength).ToArray();

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public byte[] Parameters => PacketBytes.Skip(_opcodeLength).ToArray();

        /// <summary>
        ///  Parameters is a sequence of octets.The contents and format of the Parameters field are defined by the model corresponding to the opcode in the application layer.
        /// </summary>
        /// <param name="opcode">Opcode is encoded as the most significant bits of the first octet, followed by the second octet, followed by the third octet. The size of the opcode is indicated by the most significant bits of the first octet.</param>
        /// <param name="parameterList">The parameter list.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public AccessPdu(Opcode opcode, params byte[][] parameterList)
        {
            // Parameters are gathered first so the combined length can be checked before anything
            // is appended.
            List<byte> parameters = new List<byte>();

            // The opcode takes 1 to 3 bytes of the 380-byte budget, so a 2-byte opcode leaves 378
            // for parameters.
            var maxParameterLength = AccessPduMaxLength - opcode.ToBytes().Length;

            // Add the Opcode
            PacketBytes.AddRange(opcode.ToBytes());
            // Recorded so OpcodeBytes and Parameters can split the packet without decoding the
            // opcode again.
            _opcodeLength = PacketBytes.Count;

            // Add the parameters
            if (parameterList != null)
            {
                // Blocks are joined in the order given, with no separators or length prefixes.
                foreach (byte[] parameter in parameterList)
                {
                    parameters.AddRange(parameter);
                }

                // The check throws before PacketBytes receives any parameters, so an oversized PDU
                // holds only its opcode when construction fails.
                parameters.ValidateForMaximumLength("parameters", maxParameterLength);

                // A null parameter list leaves an opcode-only PDU, as the node reset PDU needs.
                PacketBytes.AddRange(parameters);
            }
        }
    }
}
