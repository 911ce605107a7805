namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;

    /// <summary>
    /// The net key index bytes are passed through unchanged as the only parameter.
    /// </summary>
    public class ConfigAppKeyGetPdu : AccessPdu
    {
        /// <summary>
        /// Config AppKey Get PDU
        /// </summary>
        /// <param name="netKeyIndex">Index of the net key.</param>
        public ConfigAppKeyGetPdu(byte[] netKeyIndex) : base(Opcode.ConfigAppKeyGet, new byte[][] { netKeyIndex })
        {
        }
    }
}
