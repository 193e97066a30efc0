/*
 * Tracks locked files by name, with overloads that lock or release one library image file;
 * IsLocked queries by file name.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.FileProcessing
{
    public interface ILockedFilesList
    {
        void AddImageFile(Library library, NordetiaImage nordetiaImage, ImageFile imageFile);
        void AddFile(string fileName);
        void ReleaseFile(string fileName);
        void ReleaseImageFile(Library library, NordetiaImage nordetiaImage, ImageFile imageFile);
        bool IsLocked(string fileName);
    }
}
