using ZalviRen.WRC.Core.Payloads.SensorServer;

namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// Represents a Sensor Descriptor Get Pdu
    /// </summary>
    /// <seealso cref="ZalviRen.WRC.Core.AccessPdu" />
    public class DescriptorGetPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DescriptorGetPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public DescriptorGetPdu(DescriptorGetPayload payload)
            : base(payload.Opcode, null)
        {
        }
    }
}
