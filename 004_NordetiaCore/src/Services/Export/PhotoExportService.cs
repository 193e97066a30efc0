using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Imaging;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Export
{
    /// <summary>
    /// Copies catalog photos out to a plain folder; each file is handled on its own so one failure
    /// never stops the rest of the batch.
    /// </summary>
    public class PhotoExportService : DataAwareServiceBase, IPhotoExportService
    {
        private ILibraryService libraryService;
        private IImageFileService imageFileService;        
        private IPlatformServices platformServices;
        private IDialogService dialogService;

        public PhotoExportService(IDbContextScopeFactory dbContextScopeFactory, ILibraryService libraryService, IImageFileService imageFileService, IPlatformServices platformServices, IDialogService dialogService)
            : base(dbContextScopeFactory, "PhotoExportService")
        {
            this.libraryService = libraryService;
            this.imageFileService = imageFileService;       
            this.platformServices = platformServices;
            this.dialogService = dialogService;
        }

        
        /// <summary>
        /// Determines if it's possible to export photos to the destination folder specified.
        /// By default all validation has already passed - this is used to determine if we're exporting to a valid library folder.
        /// The destination must exist and must not be an existing library folder.
        /// </summary>
        /// <param name="destinationFolder"></param>
        /// <returns></returns>
        public int CanExportToDestination(string destinationFolder)
        {
            // A null, empty or missing folder is rejected before any catalog lookup is made.
            if (string.IsNullOrEmpty(destinationFolder) || !Directory.Exists(destinationFolder))
            {
                return ErrorCodes.ERR_EXPORT_INVALID_PATH;
            }
            
            // A match here means the folder already belongs to a catalog library; copying into it
            // is refused with its own code so callers can tell it apart from a missing folder.
            var existingLibrary = libraryService.FindLibraryFromPath(destinationFolder);

            if (existingLibrary != null)
            {
                return ErrorCodes.ERR_EXPORT_PATH_IS_LIBRARY;
            }

            // Zero is the only value that allows an export; ExportPhotos checks for exactly this.
            return 0;
        }

        public async Task ExportPhotos(string destinationFolder, long[] imageFileIds, CancellationToken token)
        {
            Logger.Debug("ExportPhotos('{0}', {1} imageFiles", destinationFolder, imageFileIds.Length);
            try
            {
                // One read-only scope covers the whole batch, so every lookup in the loop shares
                // it and nothing here writes to the database.
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    // The check runs again inside the export because the folder may have been
                    // deleted or turned into a library since it was chosen.
                    var result = CanExportToDestination(destinationFolder);
                    //if we're unable to export to the destination..
                    if (result != 0)
                    {
                        throw new InvalidOperationException("Cannot export to '" + destinationFolder + "'!");
                    }                    

                    //let's export the files the user selected
                    for (int i = 0; i < imageFileIds.Length; i++)
                    {
                        // The per-file try means a locked source, a lost record or a copy error is
                        // only logged, and the loop moves on to the next id.
                        try
                        {
                            //check if a cancel has been requested..
                            if (token.IsCancellationRequested)
                            {
                                Logger.Debug("A cancellation request was received. Exiting...");
                                // Cancellation is only checked between files, so a copy already in
                                // progress finishes first and files copied so far stay in place.
                                break;
                            }

                            var imageFile = await imageFileService.FindAsync(imageFileIds[i]);

                            // An id with no record is skipped with a warning rather than failing
                            // the batch.
                            if (imageFile == null)
                            {
                                Logger.Warn("Unable to load ImageFile for id {0}. File record didn't exist!", imageFileIds[i]);
                                continue;
                            }

                            //work out the current source file path
                            var library = libraryService.GetLibrary(imageFile.LibraryId);
                            // The library is needed because the stored path is relative to its
                            // library root.
                            var sourcePath = imageFile.GetAbsoluteFilePath(library);

                            //check if the source file exists..
                            if (!File.Exists(sourcePath))
                            {
                                Logger.Warn("ImageFileId {0}: File '{1}' did not exist or was not accessible.", imageFileIds[i], sourcePath);
                                continue;
                            }
                            
                            // The name is chosen just before the copy; File.Copy without overwrite
                            // throws if another process creates that name in between, and the
                            // per-file catch logs it.
                            string destinationPath = CreateDestinationFileName(destinationFolder, Path.GetFileName(sourcePath));

                            //copy the file!
                            File.Copy(sourcePath, destinationPath);
                            Logger.Info("Successfully copied file '{0}' to '{1}'", sourcePath, destinationPath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Unable to export ImageFile Id {0}", imageFileIds[i]);                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error while exporting photos!");
                throw;
            }
        }

        /// <summary>
        /// Create a filename that doesn't exist on the filesystem already
        /// </summary>
        /// <param name="destinationFolder"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string CreateDestinationFileName(string destinationFolder, string fileName)
        {
            // Returns the plain name when free, otherwise the first free numbered variant.
            var possibleFile = Path.Combine(destinationFolder, fileName);
            //does the file with the same filename exist?
            if (!File.Exists(possibleFile))
            {
                return possibleFile;
            }
            else
            {
                //the possible file already exists.. we need to figure out a filename without a clash..
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                int copyNumber = 1;
                while (true)
                {
                    // Example: for "IMG_01.jpg" the loop tries "IMG_01(1).jpg", then
                    // "IMG_01(2).jpg", and so on until one is free.
                    var newFileName = $"{fileNameWithoutExt}({copyNumber}){extension}";
                    possibleFile = Path.Combine(destinationFolder, newFileName);

                    if (!File.Exists(possibleFile))
                    {
                        return possibleFile;
                    }

                    copyNumber++;
                }
            }
        }

        /// <summary>
        /// Uses platform services to prompt the user to select a destination folder for exporting files to
        /// </summary>
        /// <returns>The destination folder or empty if the request was cancelled</returns>
        public string ChooseDestinationFolder()
        {
            // Get Photos folder path..
            string photosFolderPath = platformServices.GetKnownFolderPath(KnownFolder.MyPictures);
            // The start folder falls back in order: Pictures, then Downloads, then Documents, then
            // the root of drive C.
            if (!Directory.Exists(photosFolderPath))
            {
                // ..doesn't exist, so get Downloads path instead..
                photosFolderPath = platformServices.GetKnownFolderPath(KnownFolder.Downloads);
                if (!Directory.Exists(photosFolderPath))
                {
                    // ..doesn't exist, get the Documents folder path instead if it exists..
                    photosFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    if (!Directory.Exists(photosFolderPath))
                    {
                        // ..fallback i.e. what the hell, just show the root folder.
                        photosFolderPath = @"C:\";
                    }
                }
            }

            // Only the start folder and title are set here; validation happens after the user
            // picks.
            FolderPickerDialogOptions browseToFolderDialogOptions = new FolderPickerDialogOptions()
            {
                Title = Resources.Strings.ImageExport_SelectButton_Text,
                InitialDirectory = photosFolderPath
            };

            //invoke the FolderPickerDialog for selecting the export destination folder..
            var browseResult = dialogService.FolderPickerDialog(browseToFolderDialogOptions);

            //if the user chose a destination folder..
            if (browseResult.DialogResult == DialogResult.OK)
            {
                // A folder picked but then removed before this check yields the empty result.
                if (Directory.Exists(browseResult.SelectedPath))
                {
                    //but is it valid?
                    var isLibrary = libraryService.PathIsValidLibrary(browseResult.SelectedPath);

                    if (isLibrary)
                    {
                        //all validation passed, return the selected path to continue and complete the operation..
                        return browseResult.SelectedPath;
                    }

                    dialogService.AlertDialog(Strings.Task_Export_Thumbnails_Library_Folder, Strings.Export_Thumbnails_Title_Warning);
                }
            }

            // An empty string covers a cancelled dialog, a missing folder and a rejected folder
            // alike.
            return String.Empty; //return empty => error            
        }
              
    }
}
