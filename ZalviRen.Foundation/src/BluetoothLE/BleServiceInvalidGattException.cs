using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A connected device lacks a service or characteristic (or a property of one) that its definition requires.
    /// </summary>
    public class BleServiceInvalidGattException : Exception
    {
        public BleServiceInvalidGattException(string message) : base(message) { }
    }
}
