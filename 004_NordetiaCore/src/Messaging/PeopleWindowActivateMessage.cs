/*
 * An MvvmCross messenger message with no payload beyond its sender.
 */
using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    public class PeopleWindowActivateMessage : MvxMessage
    {
        public PeopleWindowActivateMessage(object sender) : base(sender)
        {
        }
    }
}
