using System.Threading.Tasks;
using Nordetia.Core.Constants;
using Nordetia.Core.DependencyInjection;
using Nordetia.Core.Services.Configuration;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.System;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Asks the remote service whether a newer client is available for the given subscription.
    /// </summary>
    public interface IUpdateApi
    {
        Task<TusCheckForClientUpdateResponse> CheckForClientUpdates(string subscriptionId);
    }
}
