/*
 * Provides an event whose subscribers are async callbacks, each awaited in turn when the event is
 * raised. Callers subscribe with += and unsubscribe with -=; the operators create the handler on
 * first subscription and return the same instance afterwards. A lock guards the list of callbacks,
 * and invocation works on a copy so the list can change while callbacks run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Nordetia.Core
{
    public class AsyncEventHandler<TEventArgs> where TEventArgs : EventArgs
    {
        private readonly List<Func<object, TEventArgs, Task>> invocationList;
        private readonly object locker;

        /// <summary>
        /// Private, so an instance only comes from operator+ when it is applied to a null field.
        /// </summary>
        private AsyncEventHandler()
        {
            this.invocationList = new List<Func<object, TEventArgs, Task>>();
            this.locker = new object();
        }

        public async Task InvokeAsync(object sender, TEventArgs eventArgs)
        {
            List<Func<object, TEventArgs, Task>> tmpInvocationList;

            lock (this.locker)
            {
                // Taking a copy lets callbacks subscribe or unsubscribe during invocation without
                // disturbing this loop, and the lock is not held across the awaits.
                tmpInvocationList = new List<Func<object, TEventArgs, Task>>(this.invocationList);
            }

            foreach (var callback in tmpInvocationList)
            {
                // Callbacks run one after another in subscription order; an exception from one
                // stops the rest.
                await callback.Invoke(sender, eventArgs);
            }
        }

        public static AsyncEventHandler<TEventArgs> operator+(AsyncEventHandler<TEventArgs> e, Func<object, TEventArgs, Task> callback)
        {
            if (callback == null) throw new NullReferenceException("callback is null");

            // Creating the handler here makes `handler += callback` work on a field that starts
            // out null.
            if (e == null) e = new AsyncEventHandler<TEventArgs>();

            lock (e.locker)
            {
                e.invocationList.Add(callback);
            }

            return e;
        }

        public static AsyncEventHandler<TEventArgs> operator-(AsyncEventHandler<TEventArgs> e, Func<object, TEventArgs, Task> callback)
        {
            if (callback == null) throw new NullReferenceException("callback is null");

            // Removing from a handler that was never created is a no-op that keeps the field null.
            if (e == null) return null;

            lock (e.locker)
            {
                e.invocationList.Remove(callback);
            }

            return e;
        }
    }
}
