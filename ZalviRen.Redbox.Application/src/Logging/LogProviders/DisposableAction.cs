/*
 * Turns an optional action into an IDisposable for using blocks, so each Dispose runs that action,
 * or does nothing when it is null.
 */
using System;

namespace ZalviRen.Redbox.Application.Logging.LogProviders
{
    internal class DisposableAction : IDisposable
    {
        private readonly Action _onDispose;
        public DisposableAction(Action onDispose = null)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            if (_onDispose != null)
            {
                _onDispose();
            }
        }
    }
}
