using System;
using System.Windows.Threading;
using System.Threading;

namespace MapSnapGPS2
{
    /// <summary>
    /// Blocking versions of Dispatcher.BeginInvoke; each waits on the calling thread until the
    /// dispatcher has run the delegate.
    /// </summary>
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Invokes an Action on the Dispatcher, but waits for it to complete.
        /// </summary>
        public static void Invoke(this Dispatcher dispatcher, Action a)
        {
            // If these are called from the dispatcher thread itself, WaitOne blocks the thread
            // that would have run the delegate, so the call never returns.
            var resetEvent = new ManualResetEvent(false);
            dispatcher.BeginInvoke(new Action(() =>
            {
                a();
                // Set is reached only when the delegate returns normally; if it throws, the
                // waiting thread keeps waiting.
                resetEvent.Set();
            }));

            resetEvent.WaitOne();
        }

        /// <summary>
        /// Invokes an Action on the Dispatcher, but waits for it to complete.
        /// </summary>
        public static void Invoke<T>(this Dispatcher dispatcher, Action<T> a, T parameter)
        {
            var resetEvent = new ManualResetEvent(false);
            dispatcher.BeginInvoke(new Action(() =>
            {
                a(parameter);
                resetEvent.Set();
            }));

            resetEvent.WaitOne();
        }

        /// <summary>
        /// Invokes an Func on the Dispatcher, and returns the resulting value once complete.
        /// </summary>
        public static TResult Invoke<TResult>(this Dispatcher dispatcher, Func<TResult> f)
        {
            var resetEvent = new ManualResetEvent(false);
            // The result is written on the dispatcher thread and read only after WaitOne returns,
            // so the caller sees the value f produced.
            var result = default(TResult);
            dispatcher.BeginInvoke(new Action(() =>
            {
                result = f();
                resetEvent.Set();
            }));

            resetEvent.WaitOne();
            return result;
        }

        /// <summary>
        /// Invokes an Func on the Dispatcher, and returns the resulting value once complete.
        /// </summary>
        public static TResult Invoke<T, TResult>(this Dispatcher dispatcher, Func<T, TResult> f, T parameter)
        {
            var resetEvent = new ManualResetEvent(false);
            var result = default(TResult);
            dispatcher.BeginInvoke(new Action(() =>
            {
                result = f(parameter);
                resetEvent.Set();
            }));

            resetEvent.WaitOne();
            return result;
        }
    }
}
