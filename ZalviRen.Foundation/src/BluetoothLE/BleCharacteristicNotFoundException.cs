using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A characteristic that was asked for is not on the connection.
    /// </summary>
    public class BleCharacteristicNotFoundException : Exception
    {
        public BleCharacteristicNotFoundException(string message) : base(message) { }
    }
}
