
/*
 * Turns a firmware start key into a one-byte array holding its value cast to byte.
 */
namespace ZalviRen.nLight.SensorNet.Firmware
{
    public static class AirFirmwareStartKeysExtensions
    {
        public static byte[] ToArray(this AirFirmwareStartKeys key)
        {
            return new byte[] { (byte)key };
        }
    }
}
