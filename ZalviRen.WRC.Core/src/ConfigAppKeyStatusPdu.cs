namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;

    /// <summary>
    /// Represents a Config AppKey Status Pdu
    /// </summary>
    public class ConfigAppKeyStatusPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigAppKeyStatusPdu" /> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="netKeyAndAppKeyIndex">Index of the net key and app key.</param>
        public ConfigAppKeyStatusPdu(ProfileStatusCode status, byte[] netKeyAndAppKeyIndex)
            : base(Opcode.ConfigAppKeyStatus, new[] {
                new[] { (byte)status },
                netKeyAndAppKeyIndex })
        {
        }
    }
}
