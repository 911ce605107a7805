// Stand-in for the Android API (Android.OS.Looper), not Android: the main (UI) thread is one background thread
// that runs posted actions in order.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// A message loop on its own thread. An action that throws is written to the console error stream and the loop
    /// goes on.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        private static readonly Lazy<Looper> _mainLooper = new Lazy<Looper>(() => new Looper("main"));

        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        private Looper(string name)
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = name };
            _thread.Start();
        }

        /// <summary>
        /// The application's main looper, which runs the UI thread.
        /// </summary>
        public static Looper MainLooper
        {
            get { return _mainLooper.Value; }
        }

        /// <summary>
        /// True on this looper's thread.
        /// </summary>
        public bool IsCurrentThread
        {
            get { return Thread.CurrentThread == _thread; }
        }

        internal void Enqueue(Action action)
        {
            _queue.Add(action);
        }

        /// <summary>
        /// Host side: runs <paramref name="function"/> on this looper's thread and waits for it; an exception is
        /// rethrown to the caller. On the looper's own thread it runs at once.
        /// </summary>
        public T Run<T>(Func<T> function)
        {
            if (IsCurrentThread)
            {
                return function();
            }

            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            error?.Throw();
            return result;
        }

        /// <summary>
        /// Host side: runs <paramref name="action"/> on this looper's thread and waits for it.
        /// </summary>
        public void Run(Action action)
        {
            Run(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Host side: waits until every action posted so far, and every action those post, has run.
        /// </summary>
        public void WaitForIdle()
        {
            if (IsCurrentThread)
            {
                throw new InvalidOperationException("WaitForIdle cannot be called on the looper's own thread.");
            }

            do
            {
                using (var done = new ManualResetEventSlim())
                {
                    Enqueue(done.Set);
                    done.Wait();
                }
            }
            while (_queue.Count > 0);
        }

        private void Loop()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Looper {_thread.Name}] {ex}");
                }
            }
        }
    }
}
