namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Represents a Model Publication Get Pdu
    /// </summary>
    public class ModelPublicationGetPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelPublicationGetPdu" /> class.
        /// </summary>
        /// <param name="payload">The payload data.</param>
        public ModelPublicationGetPdu(ModelPublicationGetPayload payload)
            : base(payload.Opcode, new[] { payload.Data })
        {
        }
    }
}
