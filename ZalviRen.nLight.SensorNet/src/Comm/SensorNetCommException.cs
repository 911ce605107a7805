using System;

namespace ZalviRen.nLight.SensorNet.Comm
{
    /// <summary>
    /// An exception that signals irrecoverable communication errors.
    /// </summary>
    public class SensorNetCommException : Exception
    {
        /// <summary>
        /// Used for failures a retry is not expected to fix.
        /// </summary>
        public SensorNetCommException(string message)
            : base(message)
        {

        }
    }
}
