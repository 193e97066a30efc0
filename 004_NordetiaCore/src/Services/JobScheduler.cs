using System;
using System.Collections.Concurrent;
using MvvmCross;
using Newtonsoft.Json;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Zejji.Entity;
using Nordetia.Core.Services.Jobs;

namespace Nordetia.Core.Services
{
    public interface IJobScheduler
    {
        ConcurrentQueue<IJob> FrontEndJobs { get; }
        delegate void JobProcessingEventHandler(object sender, JobEnqueuedEventArgs args);
        event JobProcessingEventHandler OnJobEnqueued;
        /// <summary>
        /// Returns the next job to run.
        /// </summary>
        IJob GetNextJob();
        /// <summary>
        /// Manual queueing of jobs and event-fired events.
        /// Operators = FIFO using calls from desktop UI and asynchronous events
        /// </summary>
        void EnqueueFrontEndJobOperator(IJob job);
        void EnqueueImageSaveAsJob(string FBimageHash, string newPath);
        void StartRecurringJobs();
        /// <summary>
        /// Setup code that should run once at the startup of the application
        /// should really reside here.
        /// </summary>
        void StartOnce();
        // Common scheduling utility methods
        bool CheckScheduleLibraryJob(Library library, DateTime scheduleTime);

        void StartJobScheduler();

        void StartPersistentJobs(); 
    }

    public class JobEnqueuedEventArgs : EventArgs
    {
        public IJob Job { get; private set; }

        public JobEnqueuedEventArgs(IJob job)
        {
            Job = job;
        }
    }
}
