/*
 * One image's export record: its id, file path, album names and person regions, serialized as XML.
 */
using System.Collections.Generic;

namespace Nordetia.Core.Services.Import
{
    public class FileData
    {
        public List<AlbumData> AlbumCollection;
        public string ImageId;
        public string Path;
        public List<PersonData> PersonDataCollection;
    }

}
