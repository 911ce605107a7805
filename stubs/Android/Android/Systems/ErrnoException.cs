// Stand-in for the Android API (Android.Systems.ErrnoException), not Android: a failed system call. 007's
// LogHelper imports the Android.Systems namespace.
using System;

namespace Android.Systems
{
    public class ErrnoException : Exception
    {
        public ErrnoException(string functionName, int errno) : base(functionName + " failed: errno " + errno)
        {
            Errno = errno;
        }

        public int Errno { get; }
    }
}
