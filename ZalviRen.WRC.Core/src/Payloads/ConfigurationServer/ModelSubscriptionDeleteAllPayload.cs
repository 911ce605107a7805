/*
 * Builds a request that clears every subscription of a model on an element, and reads it back.
 * Data holds the element address as two bytes in reverse of ToBytes order, followed by the model
 * id from offset 2.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class ModelSubscriptionDeleteAllPayload : BaseSIGPayload
    {
        public ModelSubscriptionDeleteAllPayload(UnicastAddress elementAddress, ModelId modelId)
            : base(Opcode.ConfigModelSubscriptionDeleteAll,
                elementAddress.ToBytes().Reverse().ToArray(),
                BytesFromModelId(modelId))
        {
        }

        public UnicastAddress ElementAddress => new UnicastAddress(Data.Take(2).Reverse().ToArray());
        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(2).ToArray());
    }
}
