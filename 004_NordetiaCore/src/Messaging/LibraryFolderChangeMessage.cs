/*
 * An MvvmCross messenger message that pairs a library folder with a change type. Both are set by
 * the constructor and have private setters, so subscribers only read them.
 */
using MvvmCross.Plugin.Messenger;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Messaging
{
    public class LibraryFolderChangeMessage : MvxMessage
    {
        public LibraryFolder LibraryFolder { get; private set; }
        public LibraryFolderChangeType ChangeType { get; private set; }

        public LibraryFolderChangeMessage( object sender, LibraryFolder libraryFolder, LibraryFolderChangeType changeType ) : base(sender)
        {
            LibraryFolder = libraryFolder;
            ChangeType = changeType;
        }

    }
}
