/*
 * Parses the reply that reports a model's publication settings. TryParse checks that the raw
 * message starts with the expected opcode bytes and that the rest is 12 or 14 bytes long. It then
 * strips the opcode and passes the rest to the constructor, which repeats the size check and
 * throws on any other length. The getters read the status at byte 0, the element address at byte
 * 1, the publish address at byte 3 and the model id from byte 10 to the end.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class ModelPublicationStatusPayload : BaseSIGPayload
    {
        /// <summary>
        /// The model id runs from byte 10 to the end, so the two sizes give a 2-byte or a 4-byte
        /// model id.
        /// </summary>
        private const int DataSizeMin = 12;
        private const int DataSizeMax = 14;
        private static readonly Opcode PayloadOpcode = Opcode.ConfigModelPublicationStatus;

        public ModelPublicationStatusPayload(byte[] data) : base(PayloadOpcode, data)
        {
            if (data.Length != DataSizeMin && data.Length != DataSizeMax)
            {
                throw new ArgumentOutOfRangeException($"Data must be at {DataSizeMin} or {DataSizeMax} bytes");
            }
        }

        public static bool TryParse(byte[] data, out ModelPublicationStatusPayload payload)
        {
            // The opcode length is added to each allowed body size. For example, if ToBytes gives
            // two bytes, only 14- or 16-byte messages pass.
            var minOpcodeSize = PayloadOpcode.ToBytes().Length;
            payload = null;
            if (data != null
                && (data.Length == (DataSizeMin + minOpcodeSize) || data.Length == (DataSizeMax + minOpcodeSize))
                && data.Take(minOpcodeSize).SequenceEqual(PayloadOpcode.ToBytes()))
            {
                payload = new ModelPublicationStatusPayload(data.Skip(minOpcodeSize).ToArray());
            }
            return payload != null;
        }

        public ProfileStatusCode Status => (ProfileStatusCode)Data[0];
        public UnicastAddress ElementAddress => new UnicastAddress(Data.Skip(1).Take(2).Reverse().ToArray());
        public Address PublishAddress => new Address(Data.Skip(3).Take(2).Reverse().ToArray());
        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(10).ToArray());
    }
}
