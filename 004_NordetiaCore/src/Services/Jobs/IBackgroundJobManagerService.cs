using System.Threading.Tasks;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Manages and schedules background jobs, in priority order.
    /// </summary>
    public interface IBackgroundJobManagerService
    {
        /// <summary>
        /// Returns the currently executing job, null if none.
        /// </summary>
        public IJob CurrentlyExecutingJob { get; }

        /// <summary>
        /// Returns true when there is a job being executed at this time
        /// </summary>
        bool IsExecutingJob();

        /// <summary>
        /// Start scheduling threads in the background
        /// </summary>
        void Start();

        /// <summary>
        /// Pause or unpause the job loop.
        /// </summary>
        void Pause(bool bPaused);

        /// <summary>
        /// Returns true if the job loop is paused
        /// </summary>
        bool IsPaused();

        /// <summary>
        /// Set when pause is explicitly user-initiated.
        /// </summary>
        void SetUserPaused(bool paused);

        /// <summary>
        /// True when the user explicitly paused background jobs.
        /// </summary>
        bool IsUserPaused { get; }

        /// <summary>
        /// Returns true if the job processor is explicitly stopped.
        /// </summary>
        bool IsStopped();

        /// <summary>
        /// Stop the job loop.
        /// </summary>
        Task Stop();

        /// <summary>
        /// Runs queued jobs with a priority higher than <paramref name="currentPriority"/>.
        /// </summary>
        void DrainHigherPriorityJobs(JobPriority currentPriority, System.Threading.CancellationToken token);
    }
}
