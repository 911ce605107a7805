// Stand-in for a WRC (Bluetooth mesh) device: the provisioning PDUs that end provisioning, on
// 011's ImmutableProvisioningPdu. Not the device's code.
using ZalviRen.WRC.Core;

namespace WrcStandIn
{
    /// <summary>
    /// Provisioning complete (no payload), or provisioning failed with its error code.
    /// </summary>
    public class ProvisioningOutcomePdu : ImmutableProvisioningPdu
    {
        private ProvisioningOutcomePdu(byte[] payload, ProvisioningPduType type) : base(payload, type)
        {
        }

        public static ProvisioningOutcomePdu Complete()
        {
            return new ProvisioningOutcomePdu(new byte[0], ProvisioningPduType.Complete);
        }

        public static ProvisioningOutcomePdu Failed(ProvisioningFailedException.ProvisioningFailedType error)
        {
            return new ProvisioningOutcomePdu(new[] { (byte)error }, ProvisioningPduType.Failed);
        }
    }
}
