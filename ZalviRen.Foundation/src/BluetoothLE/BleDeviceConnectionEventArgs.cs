using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Ble device connection event arguments.
    /// </summary>
	public class BleDeviceConnectionEventArgs:EventArgs
	{
        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        public BleDeviceBase Device { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
