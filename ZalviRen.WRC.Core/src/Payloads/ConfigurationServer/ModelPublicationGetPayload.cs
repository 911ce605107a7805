/*
 * Builds a publication get request from an element address and a model id, and reads both back.
 * The address bytes are stored in reverse of ToBytes order, and ElementAddress reverses the first
 * two Data bytes again; the model id starts at offset 2.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class ModelPublicationGetPayload : BaseSIGPayload
    {
        public ModelPublicationGetPayload(UnicastAddress elementAddress, ModelId modelId)
            : base(Opcode.ConfigModelPublicationGet,
                elementAddress.ToBytes().Reverse().ToArray(),
                BytesFromModelId(modelId))
        {
        }

        public UnicastAddress ElementAddress => new UnicastAddress(Data.Take(2).Reverse().ToArray());

        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(2).ToArray());
    }
}
