using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Data could not be exchanged with a connected device.
    /// </summary>
    public class BleCommunicationsException : Exception
    {
        public BleCommunicationsException(string message) : base(message) { }
    }
}
