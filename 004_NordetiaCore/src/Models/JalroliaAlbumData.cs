/*
 * Holds one album name as an entry in JalroliaFileData's AlbumCollection.
 */
namespace Nordetia.Core.Models
{
    public struct JalroliaAlbumData
    {
        /// <summary>
        /// Stays null in a default-constructed value until assigned.
        /// </summary>
        public string Name;
    }
}
