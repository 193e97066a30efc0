/*
 * An MvvmCross messenger message carrying one email string, assigned in the constructor and
 * read-only to subscribers.
 */
using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    public class NewUserEmailMessage : MvxMessage
    {
        public string NewUserEmail { get; private set; }

        public NewUserEmailMessage( object sender, string newUserEmail) : base(sender)
        {
            NewUserEmail = newUserEmail;
        }
    }
}
