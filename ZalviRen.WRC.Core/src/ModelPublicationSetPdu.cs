namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Represents a Model Publication Set Pdu
    /// </summary>
    public class ModelPublicationSetPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelPublicationSetPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public ModelPublicationSetPdu(ModelPublicationSetPayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
