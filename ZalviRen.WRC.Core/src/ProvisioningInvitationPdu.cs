using System;

namespace ZalviRen.WRC.Core
{
    /// <summary>
    ///     A Provisioning Invitation Pdu
    /// </summary>
    public class ProvisioningInvitationPdu : ImmutableProvisioningPdu
    {
        /// <summary>
        /// The maximum time over which the Attention Timer state may be set to a non-zero value is
        /// 255 seconds; a value of 0x00 indicates that the Attention Timer state is disabled
        /// </summary>
        /// <value>
        /// The duration of the attention in seconds.
        /// </value>
        public int AttentionDuration => GetInt32(1);

        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningInvitationPdu"/> class.
        /// </summary>
        /// <param name="attentionDuration">Duration of the attention in seconds.</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public ProvisioningInvitationPdu(int attentionDuration = 0) : base(new[]{(byte)attentionDuration},
            ProvisioningPduType.Invite)
        {
            // The base constructor has already run with a truncated cast: 256 was stored as 0x00
            // before this check throws. The throw still rejects the instance.
            if (0 > attentionDuration || attentionDuration > 255)
            {
                throw new ArgumentOutOfRangeException("Attention duration valid range is 0x00-0xFF");
            }
        }
    }
}
