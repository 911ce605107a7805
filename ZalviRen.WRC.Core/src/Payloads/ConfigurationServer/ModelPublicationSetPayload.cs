/*
 * Builds a publication set request that points a model on an element at a publish address, with
 * fixed values written in between. It reads the addresses and the model id back from fixed offsets
 * in Data.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class ModelPublicationSetPayload : BaseSIGPayload
    {
        private static byte[] ConcatArguments(UnicastAddress elementAddress, Address publishAddress, ModelId modelId)
        {
            var bytes = new List<byte>();
            // Both addresses are written in reverse of ToBytes order, so each getter reverses its
            // two bytes to restore that order.
            bytes.AddRange(elementAddress.ToBytes().Reverse().ToArray());
            bytes.AddRange(publishAddress.ToBytes().Reverse().ToArray());
            bytes.AddRange(new byte[] { 0x01, 0x00 }); // AppKey
            bytes.Add(0x03); // TTL
            // Two more fixed zero bytes. The model id therefore starts at offset 9: element 2 +
            // publish 2 + AppKey 2 + TTL 1 + these 2.
            bytes.AddRange(new byte[] { 0x00, 0x00 });
            bytes.AddRange(BytesFromModelId(modelId));
            return bytes.ToArray();
        }

        public ModelPublicationSetPayload(UnicastAddress elementAddress, Address publishAddress, ModelId modelId)
            : base(Opcode.ConfigConfigModelPublicationSet, ConcatArguments(elementAddress, publishAddress, modelId))
        {
        }

        public UnicastAddress ElementAddress => new UnicastAddress(Data.Take(2).Reverse().ToArray());
        public Address PublishAddress => new Address(Data.Skip(2).Take(2).Reverse().ToArray());
        /// <summary>
        /// Decodes the model id bytes in the order they were written.
        /// </summary>
        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(9).ToArray());
    }
}
