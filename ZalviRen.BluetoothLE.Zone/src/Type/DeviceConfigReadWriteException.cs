using System;

namespace ZalviRen.BluetoothLE.Zone.Type
{
    /// <summary>
    /// Thrown when a configuration value of a zone device could not be read or written.
    /// </summary>
    public class DeviceConfigReadWriteException : Exception
    {
        public DeviceConfigReadWriteException(string message) : base(message)
        {
        }

        public DeviceConfigReadWriteException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
