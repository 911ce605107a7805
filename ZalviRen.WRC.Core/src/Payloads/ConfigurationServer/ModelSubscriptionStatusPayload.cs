/*
 * Parses the reply that reports the outcome of a subscription change. TryParse checks that the raw
 * message starts with the expected opcode bytes and that the rest is 7 or 9 bytes long. It then
 * strips the opcode and passes the rest to the constructor, which repeats the size check and
 * throws otherwise. The getters read the status at byte 0, the element address at byte 1, the
 * address at byte 3 and the model id from byte 5 to the end.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class ModelSubscriptionStatusPayload : BaseSIGPayload
    {
        /// <summary>
        /// The body is status 1 + element 2 + address 2 + model id, so 7 and 9 correspond to a
        /// 2-byte or a 4-byte model id.
        /// </summary>
        private const int DataSizeMin = 7;
        private const int DataSizeMax = 9;
        private static readonly Opcode PayloadOpcode = Opcode.ConfigModelSubscriptionStatus;

        public ModelSubscriptionStatusPayload(byte[] data) : base(PayloadOpcode, data)
        {
            if (data.Length != DataSizeMin && data.Length != DataSizeMax)
            {
                throw new ArgumentOutOfRangeException($"Data must be at {DataSizeMin} or {DataSizeMax} bytes");
            }
        }

        public static bool TryParse(byte[] data, out ModelSubscriptionStatusPayload payload)
        {
            var minOpcodeSize = PayloadOpcode.ToBytes().Length;
            payload = null;
            if (data != null
                && (data.Length == (DataSizeMin + minOpcodeSize) || data.Length == (DataSizeMax + minOpcodeSize))
                && data.Take(minOpcodeSize).SequenceEqual(PayloadOpcode.ToBytes()))
            {
                payload = new ModelSubscriptionStatusPayload(data.Skip(minOpcodeSize).ToArray());
            }
            return payload != null;
        }

        public ProfileStatusCode Status => (ProfileStatusCode)Data[0];
        public UnicastAddress ElementAddress => new UnicastAddress(Data.Skip(1).Take(2).Reverse().ToArray());
        public Address Address => new Address(Data.Skip(3).Take(2).Reverse().ToArray());
        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(5).ToArray());
    }
}
