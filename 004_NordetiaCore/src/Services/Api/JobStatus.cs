/*
 * Job outcome values; Done is 0, so default(JobStatus) reads as Done.
 */
using Nordetia.Core.Services.Entities;

namespace Nordetia.Core.Services.Api
{
    public enum JobStatus
    {
        Done,
        Failed,
        Cancelled,
        Invalid
    }
}
