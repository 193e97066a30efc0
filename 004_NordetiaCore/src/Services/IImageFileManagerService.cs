using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Defines the image file manager service.
    /// </summary>
    public interface IImageFileManagerService
    {
        /// <summary>
        /// Files created/found.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="filePath">Path to the file that was created.</param>
        ImageFileOperationResult FileCreated(Library library, string filePath);

        /// <summary>
        /// Files created/found.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="filePath">Path to the file that was created.</param>
        /// <param name="options">Options to customize behavior of file moved process.</param>
        ImageFileOperationResult FileCreated(Library library, string filePath, ImageFileManagerServiceOptions options);

        /// <summary>
        /// File modified.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="filePath">Path to the file that was modified.</param>
        ImageFileOperationResult FileModified(Library library, string filePath);

        /// <summary>
        /// File modified.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="filePath">Path to the file that was modified.</param>
        /// <param name="options">Options to customize behavior of file moved process.</param>
        ImageFileOperationResult FileModified(Library library, string filePath, ImageFileManagerServiceOptions options);

        /// <summary>
        /// Removes image file entries from database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="filePath">Path to the file that was removed.</param>
        ImageFileOperationResult FileRemoved(Library library, string filePath);

        /// <summary>
        /// Removes image file entries from database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="filePath">Path to the file that was removed.</param>
        /// <param name="options">Options to customize behavior of file moved process.</param>
        ImageFileOperationResult FileRemoved(Library library, string filePath, ImageFileManagerServiceOptions options);

        /// <summary>
        /// Update image entries in database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="oldFilePath">Path to the old file that was moved.</param>
        /// <param name="newFilePath">Path to the new file that was moved</param>
        ImageFileOperationResult FileMoved(Library library, string oldFilePath, string newFilePath);

        /// <summary>
        /// Update image entries in database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="oldFilePath">Path to the old file that was renamed.</param>
        /// <param name="newFilePath">Path to the new file that was renamed.</param>
        ImageFileOperationResult FileRenamed(Library library, string oldFilePath, string newFilePath);

        /// <summary>
        /// Update image entries in database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="folderPath"></param>
        void FolderCreated(Library library, string folderPath);

        /// <summary>
        /// Update image entries in database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="oldFolderPath">Path to the old folder that was moved.</param>
        /// <param name="newFolderPath">Path to the new folder</param>
        void FolderMoved(Library library, string oldFolderPath, string newFolderPath);

        /// <summary>
        /// Update image entries in database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="oldFolderPath">Path to the old folder that was renamed.</param>
        /// <param name="newFolderPath">Path to the new folder name.</param>
        void FolderRenamed(Library library, string oldFolderPath, string newFolderPath);

        /// <summary>
        /// Remove image entries in database.
        /// </summary>
        /// <param name="library">Library is which the image file was created/updated/moved.</param>
        /// <param name="folderPath">Path to the folder that was removed</param>
        void FolderRemoved(Library library, string folderPath);

        /// <summary>
        /// Merge image info from a duplicate into a canonical image. 
        /// This method forwards any faces, tags, people, metadata, or file data to the 
        /// canonical image then returns it for the caller to update the database.
        /// Recovers from duplicate hash that may have been introduced during the metadata check
        /// stage through any metadata-induced change in an image file.
        /// </summary>
        /// <param name="canonical">Should return one of its two parameters. The canonical image will be updated and the duplicate image will be deleted.</param>
        /// <param name="duplicate">Should return one of its two parameters. The canonical image will be updated and the duplicate image will be deleted.</param>
        NordetiaImage MergeDuplicateNordetiaImage(NordetiaImage canonical, NordetiaImage duplicate);
    }
}
