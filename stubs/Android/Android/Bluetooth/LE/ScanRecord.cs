// Stand-in for the Android API (Android.Bluetooth.LE.ScanRecord), not Android: the raw advertisement bytes.
namespace Android.Bluetooth.LE
{
    public sealed class ScanRecord : Java.Lang.Object
    {
        private readonly byte[] _bytes;

        /// <summary>
        /// Host side: a record of these raw advertisement bytes.
        /// </summary>
        public ScanRecord(byte[] bytes)
        {
            _bytes = bytes;
        }

        public byte[] GetBytes()
        {
            return _bytes;
        }
    }
}
