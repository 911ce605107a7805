namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Models.Mesh;

    /// <summary>
    /// Represents a Health Current Status Pdu
    /// </summary>
    public class HealthCurrentStatusPdu : AccessPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HealthCurrentStatusPdu" /> class.
        /// </summary>
        /// <param name="testId">The test ID.</param>
        /// <param name="companyId">The company identifier.</param>
        /// <param name="faults">The faults.</param>
        public HealthCurrentStatusPdu(byte testId, byte[] companyId, byte[] faults)
            : base(Opcode.HealthCurrentStatus, new[] { new[] { testId }, companyId, faults })
        {
        }
    }
}
