// Stand-in for the Android API (Android.OS.Handler), not Android: posts actions to a Looper's thread.
using System;

namespace Android.OS
{
    public class Handler : Java.Lang.Object
    {
        private readonly Looper _looper;

        public Handler(Looper looper)
        {
            _looper = looper;
        }

        /// <summary>
        /// Queues <paramref name="action"/> to run on the looper's thread.
        /// </summary>
        public bool Post(Action action)
        {
            _looper.Enqueue(action);
            return true;
        }
    }
}
