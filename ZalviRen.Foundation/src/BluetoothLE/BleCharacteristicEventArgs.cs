using System;


namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Ble characteristic event arguments.
    /// </summary>
    public class BleCharacteristicEventArgs:EventArgs
    {
        /// <summary>
        /// Gets or sets the characteristic.
        /// </summary>
        public BleCharacteristicBase Characteristic { get; set; }
    }
}
