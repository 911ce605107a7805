// Stand-in for a WRC (Bluetooth mesh) device: the access messages it answers with, built on
// 011's AccessPdu. Not the device's code.
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Payloads;

namespace WrcStandIn
{
    /// <summary>
    /// An access message the device sends: an opcode and its parameters, or a SIG payload.
    /// </summary>
    public class MeshMessage : AccessPdu
    {
        public MeshMessage(Opcode opcode, params byte[][] parameters) : base(opcode, parameters)
        {
        }

        public MeshMessage(BaseSIGPayload payload) : base(payload.Opcode, payload.Data)
        {
        }
    }
}
