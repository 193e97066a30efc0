using Nordetia.Core.Constants;
using Nordetia.Core.DependencyInjection;
using Nordetia.Core.Services.Configuration;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.System;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Final states a job can end in; there is no running or pending value.
    /// </summary>
    public enum JobStatus
    {
        Done,
        Failed,
        Cancelled,
        Invalid
    }
}
