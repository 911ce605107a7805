namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;
    using ZalviRen.WRC.Core.Payloads;

    /// <seealso cref="ZalviRen.WRC.Core.AccessPdu" />
    public class JalrotraOccupancyPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JalrotraOccupancyPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public JalrotraOccupancyPdu(BaseSIGPayload payload)
            : base(Opcode.JalrotraOccupancy, payload.Data)
        {
        }
    }
}
