namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Represents events that are associated with a BLE device.
    /// </summary>
    public class BleDeviceEventArgs : System.EventArgs
    {
        /// <summary>Device associated with the event.</summary>
        public BleDeviceBase Device { get; set; }
    }
}
