/*
 * Exceptions for packet handling: a FormatException subclass for bad packet bytes, which handlers
 * that catch FormatException also catch, and a separate exception for a request that got no
 * response.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Packets
{
    public class SensorNetPacketFormatException : FormatException
    {
        public SensorNetPacketFormatException() { }
        public SensorNetPacketFormatException(string message) : base(message) { }
        public SensorNetPacketFormatException(string message, Exception innerException) : base(message, innerException) { }
    }
    
    public class NoPacketResponseReceivedException : Exception
    {
        public NoPacketResponseReceivedException(string message) : base(message) { }
        public NoPacketResponseReceivedException(string message, Exception ex) : base(message, ex) { }
    }
}
