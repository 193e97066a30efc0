/*
 * Extends IJob with a Guid Key and a long ScheduledJobId.
 */
using System;

namespace Nordetia.Core.Services.Jobs
{
    public interface IRecurringJob : IJob
    {
        Guid Key { get; }
        long ScheduledJobId { get; }        
    }
}
