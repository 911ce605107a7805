/*
 * Parses the reply to a node reset, which has an empty body. TryParse accepts only the bare
 * opcode, and the constructor throws if it receives any bytes at all.
 */
using ZalviRen.WRC.Core.Models.Mesh;
using System;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class NodeResetStatusPayload : BaseSIGPayload
    {
        private const int DataSize = 0;
        private static readonly Opcode PayloadOpcode = Opcode.ConfigNodeResetStatus;

        public NodeResetStatusPayload(byte[] data) : base(PayloadOpcode, data)
        {
            if (data.Length != DataSize)
            {
                throw new ArgumentOutOfRangeException($"Data must be {DataSize} bytes");
            }
        }

        public static bool TryParse(byte[] data, out NodeResetStatusPayload payload)
        {
            var minOpcodeSize = PayloadOpcode.ToBytes().Length;
            payload = null;
            // The message must be exactly the opcode bytes. After they are stripped, the
            // constructor receives an empty array, which is the only size it accepts.
            if (data != null
                && data.Length == (minOpcodeSize)
                && data.Take(minOpcodeSize).SequenceEqual(PayloadOpcode.ToBytes()))
            {
                payload = new NodeResetStatusPayload(data.Skip(minOpcodeSize).ToArray());
            }
            return payload != null;
        }
    }
}
