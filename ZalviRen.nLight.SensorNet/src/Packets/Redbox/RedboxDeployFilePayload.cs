/*
 * Builds and reads a three-byte deploy-file payload: deployment type, a tag byte, and a timeout in
 * minutes. The main constructor first turns a firmware type and a group-or-local choice into one
 * deployment type, then writes the bytes. The properties return the raw bytes, casting the first
 * back to the deployment type.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class RedboxDeployFilePayload : ImmutableBinaryChunk
    {
        private const int TypeOffset = 0;
        private const int TagOffset = 1;
        private const int TimeoutOffset = 2;
        private const int ByteLength = 3;

        public RedboxDeployFilePayload(
            RedboxFirmwareType firmwareType,
            byte tag,
            byte timeoutMinutes,
            bool deployToGroup = true
            )
            : base(ToBytes(firmwareType, tag, timeoutMinutes, deployToGroup), true)
        {
        }

        /// <summary>
        /// This constructor checks no length; the properties expect at least three bytes.
        /// </summary>
        public RedboxDeployFilePayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public RedboxFirmwareDeploymentType FirmwareDeploymentType
        {
            // A byte with no matching enum member still casts, giving an unnamed value rather than
            // an error.
            get { return (RedboxFirmwareDeploymentType)this[TypeOffset]; }
        }

        public byte Tag
        {
            get { return this[TagOffset]; }
        }

        public byte TimeoutMinutes
        {
            get { return this[TimeoutOffset]; }
        }

        private static byte[] ToBytes(RedboxFirmwareDeploymentType deployType, byte tag, byte timeout)
        {
            return new byte[] { (byte)deployType, tag, timeout };
        }

        private static byte[] ToBytes(RedboxFirmwareType firmwareType, byte tag, byte timeout, bool deployToGroup)
        {
            return ToBytes(ToDeploymentType(firmwareType, deployToGroup), tag, timeout);
        }

        private static RedboxFirmwareDeploymentType ToDeploymentType(
            RedboxFirmwareType firmwareType, 
            bool deployToGroup = true
            )
        {
            var deploymentType = RedboxFirmwareDeploymentType.GroupMightyGecko; // Default
            // Only the firmware type compared here selects the Bluetooth deployment types, group
            // or local. Every other firmware type falls to the other group-or-local pair, the same
            // pair the default starts from.
            if (firmwareType == RedboxFirmwareType.BlueGiga)
            {
                if (deployToGroup)
                {
                    deploymentType = RedboxFirmwareDeploymentType.GroupBluetooth;
                }
                else
                {
                    deploymentType = RedboxFirmwareDeploymentType.LocalBluetooth;
                }
            }
            else
            {
                if (deployToGroup)
                {
                    deploymentType = RedboxFirmwareDeploymentType.GroupMightyGecko;
                }
                else
                {
                    deploymentType = RedboxFirmwareDeploymentType.LocalMightyGecko;
                }
            }

            return deploymentType;
        }
    }
}
