// Stand-in for a WRC (Bluetooth mesh) device: an access message it received. Not the device's
// code.
using System.Linq;
using ZalviRen.WRC.Core.Models.Mesh;

namespace WrcStandIn
{
    /// <summary>
    /// A decrypted access message: who sent it to which address, under which key, its opcode and
    /// its parameters.
    /// </summary>
    public class ReceivedMessage
    {
        public ReceivedMessage(ushort source, ushort destination, byte[] key, bool isApplicationKey, byte[] accessPdu)
        {
            Source = source;
            Destination = destination;
            Key = key;
            IsApplicationKey = isApplicationKey;
            // The opcode's first octet gives its length: 0xxxxxxx one octet, 10xxxxxx two, 11xxxxxx
            // (vendor) three.
            var opcodeLength = (accessPdu[0] & 0x80) == 0 ? 1 : (accessPdu[0] & 0x40) == 0 ? 2 : 3;
            Opcode = accessPdu.Take(opcodeLength).ToArray();
            Parameters = accessPdu.Skip(opcodeLength).ToArray();
        }

        public ushort Source { get; }

        public ushort Destination { get; }

        /// <summary>
        /// Gets the key the message was encrypted with, which the answer is encrypted with too.
        /// </summary>
        public byte[] Key { get; }

        public bool IsApplicationKey { get; }

        public byte[] Opcode { get; }

        public byte[] Parameters { get; }

        public bool Is(Opcode opcode)
        {
            return opcode.ToBytes().SequenceEqual(Opcode);
        }
    }
}
