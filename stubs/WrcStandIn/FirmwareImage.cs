// Stand-in for a WRC (Bluetooth mesh) device: how it reads the version of a firmware image it
// received. Not the device's code.
using System.Linq;
using ZalviRen.nLight.SensorNet.Packets.Metadata;

namespace WrcStandIn
{
    /// <summary>
    /// Reads the version a received firmware image installs.
    /// </summary>
    public static class FirmwareImage
    {
        /// <summary>
        /// The image starts with the versions it installs, as a version value payload (0x9B, 0x00,
        /// then a key and nine version bytes per version); the device takes the first one. Null
        /// when the image has no such header.
        /// </summary>
        public static byte[] VersionOf(byte[] image)
        {
            if (image.Length < 2 || image[0] != 0x9B)
            {
                return null;
            }
            var versions = new VersionValuePayload(image).GetValues();
            if (versions.Count == 0)
            {
                return null;
            }
            var version = versions.Values.First().Version;
            return version.Length < 3 ? null : version.Take(3).Select(part => (byte)part).ToArray();
        }
    }
}
