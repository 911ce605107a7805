using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// A connection to a device could not be established.
    /// </summary>
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message) : base(message) { }
        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException) { }
    }
}
