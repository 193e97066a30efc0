using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Activation is idempotent: it does nothing when the subscription is already active.
    /// </summary>
    public interface ISubscriptionActivationService
    {
        /// <summary>
        /// Activate the subscription if not already activated
        /// </summary>
        /// <returns>url for the activation response</returns>
        Task<string> ActivateSubscription();

        /// <summary>
        /// Lets callers skip activation when it has already been done.
        /// </summary>
        bool SubscriptionIsActivated();
    }
}
