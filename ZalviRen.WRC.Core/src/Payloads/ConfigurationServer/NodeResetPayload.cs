/*
 * Builds the node reset request, which carries its opcode and no parameters.
 */
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Payloads.ConfigurationServer
{
    public class NodeResetPayload : BaseSIGPayload
    {
        public NodeResetPayload() : base(Opcode.ConfigNodeReset)
        {
        }
    }
}
