/*
 * Event data carrying the job that was just enqueued.
 */
using System;

namespace Nordetia.Core.Services.Jobs;

public class JobEnqueuedEventArgs : EventArgs
{
    public IJob Job { get; private set; }

    public JobEnqueuedEventArgs(IJob job)
    {
        Job = job;
    }
}
