/*
 * Wraps one byte that holds a RedboxNetworkMode value, built only through FromValue.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class NetworkModePayload : SimpleBinaryChunk
    {
        private NetworkModePayload(byte payloadByte)
            : base(new[] { payloadByte })
        {
        }

        public static NetworkModePayload FromValue(RedboxNetworkMode mode)
        {
            return new NetworkModePayload((byte)mode);
        }
    }
}
