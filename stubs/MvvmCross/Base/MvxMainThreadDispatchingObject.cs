// Stand-in for MvvmCross: main-thread dispatch (the platform registers its dispatcher; default runs inline).
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MvvmCross.Base
{
    /// <summary>
    /// Runs actions on the UI thread. The WPF setup registers one in the IoC container; without
    /// one, actions run inline on the calling thread.
    /// </summary>
    public interface IMvxMainThreadAsyncDispatcher
    {
        Task ExecuteOnMainThreadAsync(Action action);
    }

    public abstract class MvxMainThreadDispatchingObject
    {
        /// <summary>
        /// Runs the action on the main thread: inline when already there, else posted. With
        /// waitUntilFinished the calling thread blocks until the action has run.
        /// </summary>
        protected void InvokeOnMainThread(Action action, bool waitUntilFinished = false)
        {
            Task run = MvxMainThread.ExecuteAsync(action, true);
            if (waitUntilFinished)
            {
                run.Wait();
            }
        }

        /// <summary>
        /// With awaitMemberAccessing the task ends once the action has run on the main thread;
        /// without it the action is only posted and the task ends at once.
        /// </summary>
        protected Task InvokeOnMainThreadAsync(Action action, bool awaitMemberAccessing = true)
        {
            Task run = MvxMainThread.ExecuteAsync(action, true);
            return awaitMemberAccessing ? run : Task.CompletedTask;
        }
    }

    internal static class MvxMainThread
    {
        public static Task ExecuteAsync(Action action, bool maskExceptions)
        {
            Action run = action;
            if (maskExceptions)
            {
                run = () =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Exception masked on the main thread: {0}", ex);
                    }
                };
            }

            if (Mvx.IoCProvider.TryResolve(out IMvxMainThreadAsyncDispatcher dispatcher))
            {
                return dispatcher.ExecuteOnMainThreadAsync(run);
            }

            run();
            return Task.CompletedTask;
        }
    }
}
