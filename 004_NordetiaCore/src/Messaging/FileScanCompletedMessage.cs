/*
 * An MvvmCross messenger message carrying the id of one image, set once in the constructor and
 * read-only afterwards.
 */
using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    public class FileScanCompletedMessage : MvxMessage
    {
        public long NordetiaImageId { get; }

        public FileScanCompletedMessage( object sender, long nordetiaImageId ) : base(sender)
        {
            NordetiaImageId = nordetiaImageId;
        }
    }
}
