using System;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Job that would be scheduled to run on a recurring, user-defined schedule
    /// </summary>
    public interface IRecurringJob : IJob
    {
        /// <summary>
        /// Key identifies the recurring job independently of its database row.
        /// </summary>
        Guid Key { get; }
        /// <summary>
        /// Links the running job back to its ScheduledJob record.
        /// </summary>
        long ScheduledJobId { get; }
    }
}
