// Stand-in for a WRC (Bluetooth mesh) device: how it checks a firmware image it received. Not the
// device's code.
namespace WrcStandIn
{
    /// <summary>
    /// Reads the version a received firmware image holds.
    /// </summary>
    public static class FirmwareImage
    {
        /// <summary>
        /// The version (major, minor, build) the image holds, or null when it holds none.
        /// </summary>
        public static byte[] VersionOf(byte[] image)
        {
            return null;
        }
    }
}
