/*
 * Reads and builds a 12-byte RF settings payload that follows the base RfSettingsPayload layout
 * and adds two 2-byte network addresses at offsets 8 and 10. Every constructor passes its input
 * straight to the base class without checks of its own. FromValues packs the fields at fixed
 * positions: address 0-1, channel 2, PAN 3-4, group 5-6, TX power 7, coordinator alias 8-9, ecy
 * address 10-11. The getters read the added addresses back from those offsets.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using ZalviRen.nLight.Ids;
    using ZalviRen.Utils.Bits;

    public class AdvancedRfSettingsPayload : RfSettingsPayload
    {
        public AdvancedRfSettingsPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public AdvancedRfSettingsPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public AdvancedRfSettingsPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected AdvancedRfSettingsPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public NetworkAddress GroupCoordinatorAlias
        {
            // Bytes 8-9 are turned into hex text, and NetworkAddress is built from that text
            // rather than from the raw bytes.
            get { return new NetworkAddress(BitHelper.BytesToHex(GetBytes(8, 2))); }
        }

        public NetworkAddress EcyAddress
        {
            get { return new NetworkAddress( BitHelper.BytesToHex(GetBytes(10, 2))); }
        }

        public static AdvancedRfSettingsPayload FromValues(
            NetworkAddress networkAddress,
            RfChannel channel,
            PanId panId,
            GroupId groupId,
            int txPower,
            NetworkAddress coordinatorAlias,
            NetworkAddress ecyAddress)
        {
            // The accepted range is -35 through 20 inclusive, so 21 or -36 throws before any bytes
            // are written.
            if (txPower < -35 || txPower > 20)
            {
                throw new ArgumentException("TX Power must be a value between -35 and 20");
            }

            // The offsets below assume that each address, PAN ID and group ID encodes to 2 bytes,
            // which gives 12 bytes in total.
            var payloadBytes = new byte[12];

            var networkAliasBytes = networkAddress.ToBytes();
            var panIdBytes = panId.ToBytes();
            var groupIdBytes = groupId.ToBytes();
            var coordinatorAliasBytes = coordinatorAlias.ToBytes();
            var ecyAddressBytes = ecyAddress.ToBytes();

            Buffer.BlockCopy(networkAliasBytes, 0, payloadBytes, 0, networkAliasBytes.Length);
            payloadBytes[2] = (byte)channel;
            Buffer.BlockCopy(panIdBytes, 0, payloadBytes, 3, panIdBytes.Length);
            Buffer.BlockCopy(groupIdBytes, 0, payloadBytes, 5, groupIdBytes.Length);
            // A negative power is stored as a two's-complement byte, so -35 becomes 0xDD.
            payloadBytes[7] = (byte)txPower;
            Buffer.BlockCopy(coordinatorAliasBytes, 0, payloadBytes, 8, coordinatorAliasBytes.Length);
            Buffer.BlockCopy(ecyAddressBytes, 0, payloadBytes, 10, ecyAddressBytes.Length);

            return new AdvancedRfSettingsPayload(payloadBytes);
        }
    }
}
