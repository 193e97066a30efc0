using Nordetia.Repository.Models;
using Nordetia.Core.Services;

namespace Nordetia.Core.Messaging
{
    /// <summary>
    /// Specifices the type of change for an AddLibraryFolderMessage or RemoveLibraryFolderMessage
    /// </summary>
    public enum LibraryFolderChangeType
    {
        /// <summary>
        /// A new folder should be added as part of a library
        /// </summary>
        Added,
        /// <summary>
        /// An existing folder should be removed from a library
        /// </summary>
        Removed
    }
}
