namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Used by the JobQueue, jobs are to define a Job Priority that will determine
    /// where they are placed in the queue.
    /// </summary>
    public enum JobPriority
    {
        /// <summary>
        /// Job is to be processed when there are no others.
        /// </summary>
        Low,

        /// <summary>
        /// Job to be run as normal.
        /// </summary>
        Normal,

        /// <summary>
        /// Job will preempt jobs running at Normal priority. When this is raised an
        ///  event will signal that we are ready to interrupt the current job.
        /// </summary>
        High,

        /// <summary>
        /// Job will preempt jobs running at Normal or High priority. When this is raised an
        ///  event will signal that we are ready to interrupt the current job.
        /// </summary>
        VeryHigh
    }
}
