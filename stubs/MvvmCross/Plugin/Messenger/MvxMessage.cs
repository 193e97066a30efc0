// Stand-in for MvvmCross.Plugin.Messenger: the message base class, subscription token and reference kind.
using System;

namespace MvvmCross.Plugin.Messenger
{
    public abstract class MvxMessage
    {
        protected MvxMessage(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; private set; }
    }

    /// <summary>
    /// Weak: the hub keeps the subscription only while its token is alive. Strong: the hub keeps
    /// it until it is unsubscribed.
    /// </summary>
    public enum MvxReference
    {
        Weak,
        Strong
    }

    /// <summary>Keeps a subscription alive; disposing it unsubscribes.</summary>
    public sealed class MvxSubscriptionToken : IDisposable
    {
        private Action _unsubscribe;

        internal MvxSubscriptionToken(Guid id, object subscription, Action unsubscribe)
        {
            Id = id;
            Subscription = subscription;
            _unsubscribe = unsubscribe;
        }

        internal Guid Id { get; }

        // Held only so that a weak subscription lives as long as this token.
        internal object Subscription { get; }

        public void Dispose()
        {
            _unsubscribe?.Invoke();
            _unsubscribe = null;
        }
    }
}
