/*
 * Holds a list of asynchronous callbacks that are added and removed with the + and - operators,
 * much like a C# event. InvokeAsync runs a snapshot of that list, one callback after another. A
 * lock guards the shared list, so subscribing and invoking may happen on different threads.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;

namespace Nordetia.Core
{
    public class AsyncEventHandler<TEventArgs> where TEventArgs : EventArgs
    {
        private readonly List<Func<object?, TEventArgs, Task>> _callbacks;
        private readonly object _lock;

        /// <summary>
        /// Private, so instances are only created by the + operator when it is given a null
        /// handler.
        /// </summary>
        private AsyncEventHandler()
        {
            _callbacks = new List<Func<object?, TEventArgs, Task>>();
            _lock = new object();
        }

        public static AsyncEventHandler<TEventArgs> operator +(AsyncEventHandler<TEventArgs> e, Func<object?, TEventArgs, Task> callback)
        {
            if (callback == null)
            {
                throw new NullReferenceException(nameof(callback));
            }

            // Lets `handler += callback` work on a field that is still null: the first
            // subscription creates the instance.
            if (e == null) e = new AsyncEventHandler<TEventArgs>();

            lock (e._lock)
            {
                e._callbacks.Add(callback);
            }

            return e;
        }

        public static AsyncEventHandler<TEventArgs>? operator -(AsyncEventHandler<TEventArgs> e, Func<object, TEventArgs, Task> callback)
        {
            if (callback == null)
            {
                throw new NullReferenceException(nameof(callback));
            }

            if (e == null) return null;

            lock (e._lock)
            {
                // Removes the first equal delegate; removing a callback that was never added
                // leaves the list unchanged.
                e._callbacks.Remove(callback);
            }

            return e;
        }

        public async Task InvokeAsync(object? sender, TEventArgs eventArgs)
        {
            List<Func<object?, TEventArgs, Task>> callbacks;
            lock (_lock)
            {
                // The list is copied under the lock so that callbacks added or removed while the
                // loop awaits cannot change the list being enumerated.
                callbacks = new List<Func<object?, TEventArgs, Task>>(_callbacks);
            }

            foreach (var fn in callbacks)
            {
                // Each callback is awaited before the next one starts, so they run in the order
                // they were added; an exception stops the remaining callbacks.
                await fn(sender, eventArgs);
            }
        }
    }
}
