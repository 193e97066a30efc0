using System.Threading.Tasks;

#pragma warning disable CS1998
namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// This service is not used on BW anymore, we just always return true. We still need to
    /// implement it since the platform specific Subscription services depends on it.
    /// </summary>
    public class MockSubscriptionActivationService : ISubscriptionActivationService
    {
        /// <summary>
        /// Returns a fixed id at once and always reports activation as done. Nothing is awaited,
        /// hence CS1998 is silenced above.
        /// </summary>
        public Task<string> ActivateSubscription() => Task.FromResult("DEVELOPMENT_ACTIVATION_ID");
        public bool SubscriptionIsActivated() => true;
    }
}
