/*
 * Declares an asynchronous check for client updates for a given subscription id.
 */
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;

namespace Nordetia.Core.Services.Api
{
    public interface IUpdateApi
    {
        Task<TusCheckForClientUpdateResponse> CheckForClientUpdates(string subscriptionId);
    }
}
