/*
 * Exception type whose only state is the message given to its constructor.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Comm
{
    public class SensorNetRequestAbortedException : Exception
    {
        public SensorNetRequestAbortedException(string message)
            : base(message)
        {

        }
    }
}
