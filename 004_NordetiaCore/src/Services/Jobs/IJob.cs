using System.Threading;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// All jobs to be queued are to inherit from this.
    /// </summary>
    public interface IJob
    {
        /// <summary>
        /// Defines the order in the queue for this job.
        /// </summary>
        public JobPriority Priority { get; }

        /// <summary>
        /// The execution for the job.
        /// </summary>
        /// <param name="token">Cancellation token.</param>
        public Task Execute(CancellationToken token);
    }
}
