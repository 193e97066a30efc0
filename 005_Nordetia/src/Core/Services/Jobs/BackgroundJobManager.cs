/*
 * Runs queued jobs one at a time on a dedicated background thread. Start subscribes to the queue's
 * JobEnqueued event and launches WorkMethodAsync. The worker waits on _evJobSignal, drains the
 * queue head by head, and on a 15-second idle timeout asks the scheduler to add jobs. An enqueue
 * of higher-priority work, Pause(true) and Stop all cancel the running job's token. _syncLock
 * guards the current job and its token source between those callers and the worker. Stop sets
 * _cancelAllJobs, wakes the worker and waits for _evThreadComplete before clearing its state.
 */
using MvvmCross;
using NLog;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public class BackgroundJobManager : DataAwareServiceBase, IBackgroundJobManagerService
    {
        #region init
        #region Private Members
        private IJobQueue _jobQueue;
        private IJobScheduler _jobScheduler;
        /// <summary>
        /// Shared by the enqueue handler, Pause, Start, Stop and the worker, so a job and its token
        /// source are published and cancelled as a pair.
        /// </summary>
        private object _syncLock;
        /// <summary>
        /// Counts nested pauses: two Pause(true) calls need two Pause(false) calls before the
        /// worker resumes.
        /// </summary>
        private int _pauseCount = 0;
        private Thread _thread;
        private bool _initialized = false;
        /// <summary>
        /// Auto-reset, so several Set calls made before the worker waits collapse into a single
        /// wake-up.
        /// </summary>
        private AutoResetEvent _evJobSignal;
        /// <summary>
        /// Set by the worker only when it leaves its loop through _cancelAllJobs; WaitSignal waits
        /// on it.
        /// </summary>
        private AutoResetEvent _evThreadComplete;
        private bool _cancelAllJobs = false;
        /// <summary>
        /// A fresh source is created for each job, so cancelling one job never affects the next.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private IJob _currentExecutingJob = null;
        private bool _stopped = false;
        #endregion

        #region Public Members

        /// <summary>
        /// Gets the currently executing <see cref="IJob"/>.
        /// </summary>
        public IJob CurrentlyExecutingJob
        {
            get { return _currentExecutingJob; }
        }

        #endregion
        #endregion

        #region Private Methods

        /// <summary>
        /// Runs on whichever thread enqueued the job. Only a strictly higher priority cancels the
        /// running job; equal priority waits its turn. The signal is set after the lock in every
        /// case, so an idle worker wakes to pick up the new item.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void JobEnqueuedHandler(object sender, JobEnqueuedEventArgs e)
        {
            lock (_syncLock)
            {
                if (_currentExecutingJob != null)
                {
                    // Cancel if this item has a higher priority than the
                    // currently executing job.
                    if (e.Job.Priority > _currentExecutingJob.Priority)
                    {
                        Logger.Info("Detected job with higher priority than currently executing job. Requesting Cancellation.");
                        _cancellationTokenSource.Cancel();
                    }
                }
            }

            _evJobSignal.Set();
        }

        /// <summary>
        /// Worker loop: it sleeps until signalled or until 15 s pass, then runs jobs from the queue
        /// head until Peek returns null or a cancellation breaks the inner loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WorkMethodAsync()
        {
            try
            {
                // Pre-signals so the first WaitOne returns at once and any already queued jobs run
                // without waiting out the timeout.
                _evJobSignal.Set();

                while (true)
                {
                    // 15 * 1000 = 15000 ms; signalled is false only when this timeout elapsed with
                    // no Set.
                    var signalled = _evJobSignal.WaitOne(15 * 1000);

                    // Checked before the pause test, so Stop ends the loop even while the manager
                    // is paused.
                    if (_cancelAllJobs)
                    {
                        Logger.Debug("TERMINATING Background Job Manager.");
                        break;
                    }

                    // While paused, the worker goes straight back to waiting; Pause(false) sets
                    // the signal when the count reaches zero.
                    if (IsPaused())
                    {
                        Logger.Debug("Background Job Manager is Paused.");
                        continue;
                    }

                    // The scheduler is consulted only on an idle timeout, not on wake-ups caused
                    // by enqueues or resumes.
                    if (!signalled)
                    {
                        if (_jobScheduler.ShouldAttemptToScheduleJobs())
                        {
                            _jobScheduler.ScheduleJobs();
                        }
                    }

                    while (true)
                    {
                        // Peek leaves the job in the queue; it is removed only after it finishes
                        // or throws, so a cancelled job is still queued.
                        var item = _jobQueue.Peek();
                        if (item == null)
                            break;

                        try // within this loop
                        {
                            // Publishing the job and its token under the lock lets the handler,
                            // Pause and Stop cancel this job rather than a stale one. A source
                            // left over from a cancelled run is disposed here.
                            lock (_syncLock)
                            {
                                _currentExecutingJob = item;

                                if (_cancellationTokenSource != null)
                                {
                                    _cancellationTokenSource.Dispose();
                                    _cancellationTokenSource = null;
                                }

                                _cancellationTokenSource = new CancellationTokenSource();
                            }

                            // Execute the job
                            item.Execute(_cancellationTokenSource.Token).GetAwaiter().GetResult();

                            // A job may honour cancellation by returning normally. Breaking here
                            // leaves the job queued to be peeked again on the next wake, and
                            // leaves _currentExecutingJob and the token source set until the next
                            // job starts.
                            if (_cancellationTokenSource.IsCancellationRequested)
                            {
                                Logger.Info("Cancellation was requested during Job execution.");

                                if (IsPaused())
                                {
                                    Logger.Debug("BACKGROUND JOB MANAGER WAS PAUSED.");
                                }

                                break;
                            }

                            // Dequeue the item
                            _jobQueue.Dequeue(_currentExecutingJob.Priority);

                            // Clearing the source after a successful run makes IsExecutingJob
                            // return false.
                            lock (_syncLock)
                            {
                                _cancellationTokenSource.Dispose();
                                _cancellationTokenSource = null;
                                _currentExecutingJob = null;
                            }
                        }
                        catch (OperationCanceledException ex) when (_cancellationTokenSource.IsCancellationRequested)
                        {
                            // The filter means only our own cancellation lands here; the job stays
                            // queued, just as in the normal-return cancellation path.
                            Logger.Warn(ex, "An operation was canceled.");
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, including an OperationCanceledException from a
                            // different token, is logged and the job is dequeued, so a failing job
                            // is dropped rather than retried.
                            Logger.Error(ex, "An exception occurred while processing a job..");

                            _jobQueue.Dequeue(_currentExecutingJob.Priority);

                            lock (_syncLock)
                            {
                                _cancellationTokenSource.Dispose();
                                _cancellationTokenSource = null;
                                _currentExecutingJob = null;
                            }
                        }
                    }
                }

                // Lets WaitSignal confirm the shutdown without joining the thread.
                _evThreadComplete.Set();
            }
            catch (Exception e)
            {
                // An error escaping the loop ends the thread without setting _evThreadComplete, so
                // WaitSignal falls back to Join.
                Logger.Error(e, "An unexpected error occurred");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// True from the start of a job until it finishes or throws; after a cancelled run it stays
        /// true until the next job begins.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsExecutingJob()
        {
            return (_cancellationTokenSource != null);
        }

        /// <summary>
        /// Example: Pause(true), Pause(true), Pause(false) leaves the count at 1, so the manager
        /// stays paused. A further Pause(false) brings it to 0 and signals the worker. Extra
        /// resumes never push the count below zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause(bool bPaused)
        {
            Logger.Trace($"Received Request to Pause: {bPaused}");

            lock (_syncLock)
            {
                if (bPaused == true)
                {
                    _pauseCount++;

                    // request cancellation of any running jobs
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                    }
                }
                else
                {
                    // resume the background job manager
                    if (_pauseCount > 0)
                    {
                        _pauseCount--;
                    }

                    if (_pauseCount <= 0)
                    {
                        _pauseCount = 0;
                        _evJobSignal.Set();
                    }
                }
            }

            Logger.Trace($"Pause Count: {_pauseCount}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPaused()
        {
            return _pauseCount > 0 ? true : false;
        }

        /// <summary>
        /// Only the first call after construction or after Stop has any effect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            Logger.Debug("Received Start(). _initialized set to {initialized}", _initialized);

            lock (_syncLock)
            {
                if (_initialized == false)
                {
                    Logger.Debug("Starting Background Job Manager");

                    _jobQueue.JobEnqueued += JobEnqueuedHandler;
                    _cancelAllJobs = false;

                    _thread = new Thread(WorkMethodAsync);
                    // A background thread does not keep the process alive on exit.
                    _thread.IsBackground = true;
                    _thread.Name = "BackgroundJobManager";
                    _thread.Start();

                    _initialized = true;
                    _stopped = false;

                    _evJobSignal.Set();

                    Logger.Debug("Background Job Manager Started.");
                }
            }
        }

        /// <summary>
        /// Under the lock it unsubscribes and cancels the running job. It then waits off the
        /// caller's thread. The worker sees _cancelAllJobs only after the current job's Execute
        /// returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task Stop()
        {
            Logger.Debug("Received Stop()");

            // sync member access
            lock (_syncLock)
            {
                if (_initialized)
                {
                    Logger.Debug("Stopping Background Job Manager");

                    // remove the event handler we added when
                    // we initialized the background manager
                    _jobQueue.JobEnqueued -= JobEnqueuedHandler;

                    // cancel any running jobs
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                    }

                    // Tell the "thread" to exit
                    _cancelAllJobs = true;
                }
            }

            if (_initialized)
            {
                // wait for our thread to exit
                await Task.Run(() => WaitSignal());
            }

            // Clears a completion signal that may arrive after WaitSignal timed out, so it cannot
            // satisfy a later wait.
            _evThreadComplete.Reset();
            _thread = null;

            _initialized = false;
            _stopped = true;
            Logger.Debug("Background Job Manager Stopped.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsStopped()
        {
            return _stopped;
        }
        #endregion
        #region Thread Shutdown

        /// <summary>
        /// The Set wakes the worker from its 15 s wait so it reads _cancelAllJobs at once. It then
        /// waits up to 5 s for the completion event and another 5 s for Join before aborting, which
        /// is about 10 s at worst.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WaitSignal()
        {
            _evJobSignal.Set();
            
            if (!_evThreadComplete.WaitOne(5000, exitContext: true))
            {
                if (!_thread.Join(5000))
                {
                    try
                    {
                        Logger.Info("Aborting Background Job Thread.");
                        _thread.Abort();
                    }
                    catch (ThreadAbortException){}
                }
                    
                // Logged whenever the completion event was not seen within 5 s, even if Join then
                // succeeded.
                Logger.Debug("Failed to confirm that the Background Job Thread was shut down properly.");
            }
        }

        #endregion

    }
}
