using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Zejji.Entity;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Messaging;


namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Runs queued jobs one at a time on a dedicated background thread. The thread sleeps on
    /// workEvent and wakes up on an enqueue, on a resume, on Start or Stop, or after 15 seconds to
    /// check schedules.
    /// </summary>
    public class BackgroundJobManager : DataAwareServiceBase, IBackgroundJobManagerService
    {
        private IJobQueue jobQueue;
        private IJobScheduler jobScheduler;
        private readonly ITaskReportingService taskReportingService;
        // количество одновременных уровней паузы, от всех обязательных точек (вход в формы, активная операция над информацией, обновление и т.д.).
        // Если = 0 - изначально. Если >0 -то на паузе. Каждый внешний клиент, устанавливающий паузу increment ее на единицу,
        // и по окончанию, когда пауза больше не нужна - decrement. <0 не может быть.
        private int pauseCount; 
        // userPaused - независимая пауза, инициированная пользователем.
        private bool userPaused;       

        /// <summary>
        /// Guards pauseCount, userPaused, cts and currentlyExecutingJob, which are read and written
        /// both by callers and by the worker thread.
        /// </summary>
        private Object locker = new Object();
        private Thread backgroundThread;
        private bool isStarted;
		private bool isStopped = false;
		private AutoResetEvent workEvent;
		private AutoResetEvent stopEvent;
		private bool stopRequested;
		private CancellationTokenSource cts;
        private IJob currentlyExecutingJob;
        public IJob CurrentlyExecutingJob
        {
            get { return currentlyExecutingJob; }
        }

        /// <summary>
        /// Dequeues and executes queued jobs whose priority is strictly
        /// higher than <paramref name="currentPriority"/>, until cancellation
        /// or a pause is requested. Used by long-running, self-yielding jobs
        /// (FolderScanJob, UpdateDirtyImagesMetadataJob) so new work takes
        /// effect between files rather than waiting for the whole job to finish.
        ///
        /// The drained jobs run on the calling thread; the bookkeeping fields
        /// (cts / currentlyExecutingJob) are deliberately left untouched -
        /// the outer yielding job still owns them and keeps running once we return.
        /// </summary>
        public void DrainHigherPriorityJobs(JobPriority currentPriority, CancellationToken token)
        {
            // Checks the pause on every pass, so a pause set while drained jobs are running stops
            // the drain at the next job boundary.
            while (!token.IsCancellationRequested && !IsPaused())
            {
                IJob peeked = jobQueue.Peek();
                if (peeked == null) return;
                // Only jobs with strictly higher priority run here. Equal or lower priority work
                // waits until the yielding job returns to the main loop.
                if (peeked.Priority <= currentPriority) return;

                // The job is removed from the queue before it runs. A failed or cancelled drained
                // job is therefore not retried, unlike jobs run by the main loop.
                IJob job = jobQueue.Dequeue(peeked.Priority);
                if (job == null) return;

                try
                {
                    // A failure is logged and the drain goes on, so one bad job cannot abort the
                    // yielding job that called this method.
                    job.Execute(token).Wait();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Higher-priority job {0} failed while a lower-priority job was yielding",
                        job.GetType().Name);
                }
            }
        }

		public bool IsStopped()
		{
			return isStopped;
		}

		public BackgroundJobManager(Zejji.Entity.IDbContextScopeFactory dbContextScopeFactory, IJobQueue jobQueue, IJobScheduler jobScheduler, ITaskReportingService taskReportingService)
			: base(dbContextScopeFactory, "BackgroundJobManager")
		{
			this.jobQueue = jobQueue;
			this.jobScheduler = jobScheduler;
            this.taskReportingService = taskReportingService;
			stopEvent = new AutoResetEvent(false);
			workEvent = new AutoResetEvent(false);
		}

        /// <summary>
        /// Вызывающие методы должны использовать этот метод для установки/снятия состояния паузы, если пауза необходима, и не трогать вызов метода IsPause(..) 
        /// </summary>
        /// <param name="bPaused">true - пауза необходимо. false -снимается.</param>
        public void Pause(bool bPaused)
        {
            Logger.Trace($"Pause => {bPaused}");
            // Связь с другими потоками выполнения,
            // которые могут устанавливать/или снимать паузу через параметр bPaused из любого другого потока выполнения.
            // Таким образом, должна быть синхронизация.
            // Только один поток выполнения должен иметь доступ к внутреннему состоянию (параметр pauseCount) в любой момент времени
            // в процессе инкремента/декремента.
            bool shouldExcludeFromEstimates = false;
            lock (locker)
            {
                if (bPaused)
                {
                    // Картинка происходящего здесь: установили паузу.
                    // Если действие уже запустилось в этот момент, то останавливаем его.
                    pauseCount++;
                    CancelCurrentJobIfNotCooperativelyPausable();
                }
                else
                {
                    // Снимается пауза.
                    if (pauseCount > 0)
                        pauseCount--;
                    // Если после декремента возникла 0-вая пауза, то возобновление...
                    if (pauseCount <= 0)
                    {
                        // Clamps the count to zero so that an extra unpause, one without a
                        // matching pause, cannot push it below zero.
                        pauseCount = 0;
                        // Кроме того, раз пауза снимается,
                        // проверяем, нет ли паузы из-за пользовательского выставления
                        // снимать ее в таком случае нельзя.
                        if (!userPaused)
						{
                            workEvent.Set();
                            // The estimate reset is done outside the lock, so the reporting
                            // service is never called while holding locker.
                            shouldExcludeFromEstimates = true;
						}
                            
                    }
                }
                
            }
			// This reads pauseCount outside the lock, so the logged value may already be out of
			// date.
			Logger.Trace($"PauseCount => {pauseCount}");

            // Resets the progress timing so the ETA on screen doesn't
            // absorb the time spent paused - same rule as SetUserPaused(false) below.
            if (shouldExcludeFromEstimates)
                ExcludePausedTimeFromEstimates();
        }

        /// <summary>
        /// User-initiated pause toggle.
        /// Works independently of <see cref="Pause"/>'s reference counting,
        /// so the user and view-entry pauses can't clobber each other's state.
        /// </summary>
        public void SetUserPaused(bool paused)
        {
            Logger.Trace($"SetUserPaused => {paused}");
            bool shouldExcludeFromEstimates = false;
            lock (locker)
            {
                // Setting the same state twice does nothing, which keeps a repeated unpause from
                // waking the worker or resetting the estimates.
                if (userPaused == paused) return;

                userPaused = paused;
                if (paused)
                {
                    CancelCurrentJobIfNotCooperativelyPausable();
                }
                else if (pauseCount <= 0)
                {
                    // Respect a still-active view-driven pause: the worker
                    // only resumes once both conditions clear.
                    workEvent.Set();
                    // The worker is woken only when both the user pause and the counted pauses are
                    // clear.
                    shouldExcludeFromEstimates = true;
                }
            }

            // Resets the progress timing so countdowns don't jump
            // the instant the pause is lifted.
            if (shouldExcludeFromEstimates)
                ExcludePausedTimeFromEstimates();
        }

        /// <summary>
        /// True while a user-initiated pause (<see cref="SetUserPaused"/>)
        /// is active, independent of view-driven <see cref="Pause"/>
        /// reference counting.
        /// </summary>
        public bool IsUserPaused
        {
            get { lock (locker) { return userPaused; } }
        }

        public bool IsPaused()
		{
            lock (locker)
            {
                return userPaused || pauseCount > 0;
            }
		}

        /// <summary>
        /// Must be called with locker held. cts is non-null only while a job is running in the main
        /// loop.
        /// </summary>
        private void CancelCurrentJobIfNotCooperativelyPausable()
        {
            if (cts != null && !(currentlyExecutingJob is FolderScanJob) && !(currentlyExecutingJob is UpdateDirtyImagesMetadataJob))
            {
                // Картинка происходящего здесь : установили паузу
                // Если действие уже запустилось в этот момент, то отменяем его.
                // В таком случае действие будет отменено или прервано,
                // а затем запущено заново уже после снятия паузы.
                cts.Cancel();
            }
            // FolderScanJob and UpdateDirtyImagesMetadataJob are cooperatively
            // pausable and are therefore not cancelled here.
        }

        /// <summary>
        /// After a pause or user-pause toggle, reset every task's elapsed-progress
        /// sample so its time-remaining ETA is recomputed from scratch instead
        /// of absorbing the pause (which would otherwise distort the displayed
        /// countdown).
        /// </summary>
        private void ExcludePausedTimeFromEstimates()
        {
            try
            {
                // Failures are only logged, so a reporting problem can never stop the worker from
                // resuming.
                taskReportingService?.ResetProgressSampleClocks();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Unable to reset task progress timing after resume");
            }
        }

        public void Start()
		{
            Logger.Debug("Start() begin. IsStarted: {0}", isStarted);
            lock(locker)
			{
                if (!isStarted)
				{
                    Logger.Debug("Starting Background Worker");
					// The handler is attached only once per start and removed again in Stop, so it
					// is never registered twice.
					jobQueue.JobEnqueued += JobQueue_JobEnqueued;
					stopRequested = false;
					backgroundThread = new Thread(new ThreadStart(this.BackgroundWork));
					backgroundThread.IsBackground = true;
					backgroundThread.Name = "BackgroundJobManager";
					backgroundThread.Start();
					isStarted = true;
					isStopped = false;
                    // The worker also sets the event itself when it starts, so work queued before
                    // Start is picked up right away.
                    workEvent.Set(); // Wake the loop so it can check for queued work or shutdown.
					Logger.Debug("Background Worker Started");
				}
			}
        }

        public async Task Stop()
        {
            Logger.Debug("Stop() Begin");
            lock (locker)
            {
                if (isStarted)
                {
                    Logger.Debug("Stopping background worker");
                    jobQueue.JobEnqueued -= JobQueue_JobEnqueued; // Stop listening for new jobs.
                    // If a job is currently running, request cancellation so the thread can exit gracefully.
                    if (cts != null)
                    {
                        // Cancels the current job so the worker can reach the stopRequested check
                        // without waiting for the job to finish.
                        cts.Cancel();
                    }
                    stopRequested = true;
                }
            }

            if (isStarted)
            {
                // Wait for the background thread to exit.
                await Task.Run(() =>
                {
                    workEvent.Set(); // Wake the loop if it is waiting.
                    // Waits up to 5 seconds for the worker to signal that it has exited, then up
                    // to 5 more seconds on Join. Stop therefore returns within about 10 seconds
                    // even if the thread is stuck.
                    if (!stopEvent.WaitOne(5000, true))
                    {
                        if (!backgroundThread.Join(5000))
                        {
                            // A single stuck thread must not block the
                            // shutdown indefinitely (Stop() is awaited). The
                            // thread is a background thread and will exit
                            // cooperatively on its next loop iteration.
                            Logger.Warn("Background thread did not stop within timeout. It will exit cooperatively on next iteration.");
                        }
                        Logger.Debug("Tread was stopped");
                    }
                });
            }
            // The shutdown fields are reset even after a timeout, so a later Start creates a new
            // thread while the old one may still be alive.
            stopEvent.Reset();
            backgroundThread = null;
            isStarted = false;
            isStopped = true;
            Logger.Debug("Stop() Completed");
        }

        private void JobQueue_JobEnqueued(object sender, JobEnqueuedEventArgs args)
        {
            lock (locker)
            {
                if (currentlyExecutingJob != null)
                {
                    // Only a strictly higher priority cancels the current job. An equal-priority
                    // enqueue just waits its turn.
                    if (args.Job.Priority > currentlyExecutingJob.Priority)
                    {
                        // FolderScanJob and UpdateDirtyImagesMetadataJob both
                        // yield to higher-priority jobs between files, so cancelling
                        // them would throw away their partial progress.
                        if (currentlyExecutingJob is FolderScanJob || currentlyExecutingJob is UpdateDirtyImagesMetadataJob)
                        {
                            Logger.Debug("Higher-priority job queued. {0} will yield between files.",
                                currentlyExecutingJob.GetType().Name);
                        }
                        else
                        {
                            Logger.Info("Received request to enqueue a job of higher priority than currently executing job. Will cancel and re-execute");
                            cts.Cancel();
                        }
                    }
                }
            }
            // Runs outside the lock, and runs for every enqueue, so work is picked up at once
            // instead of after the 15-second timeout.
            workEvent.Set(); // Wake the loop so it can check for queued jobs or pending schedules.
        }

        private void BackgroundWork()
		{
            try
            {
                workEvent.Set();
                while (true)
                {
                    // Wait on any event; wake periodically to check schedules.
                    // There is a limitation here, Waits are checking for IsPause only every 15 seconds.
                    bool workEventSet = workEvent.WaitOne(15000);
                    // If a stop was requested, exit outer loop.
                    if (stopRequested)
                    {
                        Logger.Debug("Stop Requested!");
                        break;
                    }
                    // i.e. If pause is set, then skip work.
                    if (IsPaused())
                    {
                        Logger.Debug("IsPaused() = true, skipping work..");
                    }
                    else
                    {
                        // Schedules are checked only when the wait timed out, so they are checked
                        // about every 15 seconds while no events arrive.
                        if (!workEventSet)
                        {
                            // No new work signaled this cycle ⇒ check for scheduled jobs.
                            if (jobScheduler.ShouldAttemptToScheduleJobs())
                                jobScheduler.ScheduleJobs();
                        }

                        // Execute queued jobs until the queue is empty or cancellation is requested.
                        while (true)
                        {
                            if (stopRequested || IsPaused())
                            {
                                break;
                            }
                            // The job is only peeked here. It stays queued until it finishes, so a
                            // cancelled job is run again later.
                            IJob job = jobQueue.Peek();
                            if (job == null)
                            {
                                //Empty queue. We need to get out from this loop
                                break;
                            }
                            try
                            {
                                // The new cts is published under the lock so that Pause, Stop and
                                // the enqueue handler cancel the token of the current job.
                                lock (locker) // The jobs can be triggered from a different thread's context.
                                {
                                    currentlyExecutingJob = job;
                                    if (cts != null)
                                    {
                                        cts.Dispose();
                                        cts = null;
                                    }
                                    cts = new CancellationTokenSource();
                                }
                                job.Execute(cts.Token).GetAwaiter().GetResult();
                                // A cancelled job stays in the queue. Breaking out returns to the
                                // wait, where a pause is respected or the higher-priority job is
                                // picked up first.
                                if (cts.IsCancellationRequested)
                                {
                                    Logger.Info("Cancellation requested. ");
                                    if (IsPaused())
                                    {
                                        Logger.Debug("Pause was detected. Job will be re-executed once resumed..");
                                    }
                                    // Either a pause was set or a higher-priority job was queued.
                                    break;
                                }
                                // Job completed successfully, remove from queue.
                                jobQueue.Dequeue(currentlyExecutingJob.Priority);
                                lock(locker)
                                {
										cts.Dispose();
										cts = null;
                                        currentlyExecutingJob = null;
								}


                            }
                            catch (OperationCanceledException oce) when (cts.IsCancellationRequested)
                            {
                                // Cancellation via cts.cancel() is an expected, handled flow.
                                //See above cts.Cancel();
                                Logger.Warn(oce, "The operation was cancelled");
                                
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "An unexpected error occured while processing a job. Thread will continue");
                                // A job that throws is dropped from the queue and not retried, so
                                // one failing job cannot block the queue.
                                jobQueue.Dequeue(currentlyExecutingJob.Priority);
                                lock (locker)
                                {
                                    cts.Dispose();
                                    cts = null;
                                    currentlyExecutingJob = null;
                                }

                            }

                        }
                    }
                    
                }
				// This is only reached when the loop breaks on stopRequested. If an exception ends
				// the thread, this signal is skipped and Stop falls back to Join.
				stopEvent.Set(); // Signal Stop() that the background thread has exited.
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An unexpected error occured in BackgroundWork. The thread is exiting...");
            }
		}


        public bool IsExecutingJob()
		{
			// cts is non-null from the moment a job starts until its cleanup, and also after a
			// cancelled job until the next job begins.
			return cts != null;
		}
	}
}
