/*
 * Implements ISubscriptionActivationService with fixed answers: activation returns an already
 * completed task holding a constant message, and the check always returns true.
 */
namespace Nordetia.Core.Services.Platform
{
    using System.Threading.Tasks;

    public class MockSubscriptionActivationService : ISubscriptionActivationService
    {
        public Task<string> ActivateSubscription()
        {
            Task<string> task = Task.FromResult("Ok, Subscription is enabled on Windows personal");

            return task;
        }

        public bool SubscriptionIsActivated()
        {
            bool value = true;

            return value;
        }
    }
}
