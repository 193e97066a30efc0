using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    /// <summary>
    /// Message to trigger navigation to Saved for Later workspace after google takeout import completes
    /// </summary>
    public class NavigateToSavedForLaterMessage : MvxMessage
    {
        /// <summary>
        /// Carries no payload; the message type alone triggers the navigation.
        /// </summary>
        public NavigateToSavedForLaterMessage(object sender) : base(sender)
        {
        }
    }
}
