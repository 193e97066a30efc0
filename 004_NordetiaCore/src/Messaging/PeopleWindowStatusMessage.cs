/*
 * An MvvmCross messenger message carrying a single open-or-closed flag, fixed at construction.
 */
using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    public class PeopleWindowStatusMessage : MvxMessage
    {
        public bool IsOpen { get; }

        public PeopleWindowStatusMessage(object sender, bool isOpen) : base(sender)
        {
            IsOpen = isOpen;
        }
    }
}
