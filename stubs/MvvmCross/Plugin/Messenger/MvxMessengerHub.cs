// Stand-in for MvvmCross.Plugin.Messenger: a hub that delivers published messages to their subscribers.
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Base;

namespace MvvmCross.Plugin.Messenger
{
    public interface IMvxMessenger
    {
        /// <summary>Delivers each message of this type to the action on the main thread.</summary>
        MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage;

        void Unsubscribe<TMessage>(MvxSubscriptionToken mvxSubscriptionId) where TMessage : MvxMessage;

        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
    }

    public class MvxMessengerHub : IMvxMessenger
    {
        private readonly object _sync = new object();

        // Message type -> subscription id -> subscription (kept strongly or weakly).
        private readonly Dictionary<Type, Dictionary<Guid, Entry>> _subscriptions = new Dictionary<Type, Dictionary<Guid, Entry>>();

        public MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage
        {
            Guid id = Guid.NewGuid();
            Action<MvxMessage> subscription = message =>
                MvxMainThread.ExecuteAsync(() => deliveryAction((TMessage)message), true);

            lock (_sync)
            {
                if (!_subscriptions.TryGetValue(typeof(TMessage), out Dictionary<Guid, Entry> ofType))
                {
                    _subscriptions[typeof(TMessage)] = ofType = new Dictionary<Guid, Entry>();
                }

                ofType[id] = new Entry(subscription, reference);
            }

            return new MvxSubscriptionToken(id, subscription, () => Remove(typeof(TMessage), id));
        }

        public void Unsubscribe<TMessage>(MvxSubscriptionToken mvxSubscriptionId) where TMessage : MvxMessage
        {
            if (mvxSubscriptionId != null)
            {
                Remove(typeof(TMessage), mvxSubscriptionId.Id);
            }
        }

        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage
        {
            List<Action<MvxMessage>> deliveries = new List<Action<MvxMessage>>();
            lock (_sync)
            {
                if (_subscriptions.TryGetValue(message.GetType(), out Dictionary<Guid, Entry> ofType))
                {
                    foreach (KeyValuePair<Guid, Entry> pair in ofType.ToList())
                    {
                        Action<MvxMessage> delivery = pair.Value.Subscription;
                        if (delivery == null)
                        {
                            // The token of a weak subscription was collected.
                            ofType.Remove(pair.Key);
                        }
                        else
                        {
                            deliveries.Add(delivery);
                        }
                    }
                }
            }

            // Delivered outside the lock, so handlers may subscribe, unsubscribe or publish.
            foreach (Action<MvxMessage> delivery in deliveries)
            {
                delivery(message);
            }
        }

        private void Remove(Type messageType, Guid id)
        {
            lock (_sync)
            {
                if (_subscriptions.TryGetValue(messageType, out Dictionary<Guid, Entry> ofType))
                {
                    ofType.Remove(id);
                }
            }
        }

        private sealed class Entry
        {
            private readonly Action<MvxMessage> _strong;
            private readonly WeakReference<Action<MvxMessage>> _weak;

            public Entry(Action<MvxMessage> subscription, MvxReference reference)
            {
                if (reference == MvxReference.Strong)
                {
                    _strong = subscription;
                }
                else
                {
                    _weak = new WeakReference<Action<MvxMessage>>(subscription);
                }
            }

            public Action<MvxMessage> Subscription
            {
                get
                {
                    if (_strong != null)
                    {
                        return _strong;
                    }

                    return _weak.TryGetTarget(out Action<MvxMessage> target) ? target : null;
                }
            }
        }
    }
}
