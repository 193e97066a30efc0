/*
 * Pairs an email address with a subscription id, serialized by Json.NET under the names
 * email-address and subscription-id. The address is fixed by the constructor; the id can be
 * changed later.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace Subscriptions
{
    class EmailSubscription
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string emailAddress = null;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string subscriptionId = null;

        [JsonProperty("email-address")]
        public string EmailAddress { get => emailAddress; private set => emailAddress = value; }
        [JsonProperty("subscription-id")]
        public string SubscriptionId { get => subscriptionId; set => subscriptionId = value; }

        public EmailSubscription(string emailAddress, string subscriptionId)
        {
            this.EmailAddress = emailAddress;
            this.SubscriptionId = subscriptionId;
        }
    }
}
