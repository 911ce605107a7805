/*
 * Defines the exceptions for mesh proxy communication: one base type plus two subclasses, so
 * callers can catch the base type or a single failure.
 */
using System;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class BleMeshProxyException : Exception
    {
        public BleMeshProxyException(string message) : base(message)
        {
        }

        public BleMeshProxyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
    /// <summary>
    /// Derives from BleMeshProxyException, so a catch of the base type also handles it.
    /// </summary>
    public class BleMeshProxyNoResponseException : BleMeshProxyException
    {
        public BleMeshProxyNoResponseException(string message) : base(message)
        {
        }

        public BleMeshProxyNoResponseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
    public class BleMeshProxyParseResponseException : BleMeshProxyException
    {
        public BleMeshProxyParseResponseException(string message) : base(message)
        {
        }

        public BleMeshProxyParseResponseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
