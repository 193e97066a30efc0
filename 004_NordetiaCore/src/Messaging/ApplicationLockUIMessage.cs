/*
 * Messenger message carrying whether the UI should be locked and the id of the event behind the
 * lock; only the constructor sets either value.
 */
using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    public class ApplicationLockUIMessage :  MvxMessage
    {
        public bool ShouldLockUi { get; private set; }
        public string EventId { get; private set; }

        public ApplicationLockUIMessage(object sender, bool shouldLockUi, string eventId)
            : base(sender)
        {
            this.ShouldLockUi = shouldLockUi;
            this.EventId = eventId;
        }
    }
}
