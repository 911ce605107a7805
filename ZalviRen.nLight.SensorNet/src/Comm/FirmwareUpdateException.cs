/*
 * Exception type whose only state is the message given to its constructor.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Comm
{
    public class FirmwareUpdateException : Exception
    {
        public FirmwareUpdateException(string message)
            : base(message)
        {

        }
    }
}
