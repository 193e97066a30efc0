using System.Collections.Generic;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Container for exporting Jalrolia JSON files
    /// </summary>
    public struct JalroliaFileData
    {
        /// <summary>
        /// Both lists are reference fields and are null in a default instance.
        /// </summary>
        public List<JalroliaAlbumData> AlbumCollection;
        public string ImageId;
        public string Path;
        public List<JalroliaPersonData> PersonDataCollection;
    }
}
