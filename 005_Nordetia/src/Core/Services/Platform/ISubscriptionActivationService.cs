/*
 * Activates a subscription asynchronously, returning a string, and reports activation state.
 */
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    public interface ISubscriptionActivationService
    {
        Task<string> ActivateSubscription();
        bool SubscriptionIsActivated();
    }
}
