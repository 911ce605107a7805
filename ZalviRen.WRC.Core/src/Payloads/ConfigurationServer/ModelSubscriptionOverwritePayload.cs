/*
 * Builds a subscription overwrite request for a model on an element, and reads the fields back.
 * Data holds the element address, then the given address (exposed as AddressToAdd), each two bytes
 * in reverse of ToBytes order. The model id follows from offset 4.
 */
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Models.Mesh;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class ModelSubscriptionOverwritePayload : BaseSIGPayload
    {
        public ModelSubscriptionOverwritePayload(UnicastAddress elementAddress, Address address, ModelId modelId)
            : base(Opcode.ConfigModelSubscriptionOverwrite,
                elementAddress.ToBytes().Reverse().ToArray(),
                address.ToBytes().Reverse().ToArray(),
                BytesFromModelId(modelId))
        {
        }

        public UnicastAddress ElementAddress => new UnicastAddress(Data.Take(2).Reverse().ToArray());
        public Address AddressToAdd => new Address(Data.Skip(2).Take(2).Reverse().ToArray());
        public ModelId ModelIdentifier => ModelIdFromBytes(Data.Skip(4).ToArray());
    }
}
