namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

    /// <summary>
    /// Sends the payload's own opcode, and its data as the single parameter block.
    /// </summary>
    public class ConfigAppKeyAddPdu : AccessPdu
    {
        /// <summary>
        /// Config AppKey Add PDU
        /// </summary>
        /// <param name="appKeyAddPayload">The application key add payload.</param>
        public ConfigAppKeyAddPdu(AppKeyAddPayload appKeyAddPayload) 
            : base(appKeyAddPayload.Opcode, new byte[][] { appKeyAddPayload.Data })
        {
        }
    }
}
