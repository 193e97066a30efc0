/*
 * Scans one image file named by a file operation result and either records its removal or runs
 * face detection and image processing on it. The constructor resolves its services from the
 * MvvmCross IoC container, loads the library, builds the absolute path and picks the scan rules of
 * the folder holding the file. Execute runs ProcessFile through the base class's reporting
 * wrapper. ProcessFile first re-checks the library and the path, then tests the removal
 * conditions. Any failed condition sends the file down the removal path. Otherwise the image, if
 * it needs processing, goes through face detection and then to the file processor. The operation
 * result, folder and rule set are stored by the constructor and only read or mutated later in
 * ProcessFile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Resources2;
using NLog;
using Nordetia.Core.Exceptions;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Events;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Scans an individual image file
    /// </summary>
    public class FileScanJob : BaseJob, IImageScanningJob
    {
        /// <summary>
        /// One static logger is shared by every job instance.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Kept from construction for ProcessFile, which temporarily changes its NordetiaImage's
        /// ExifOrientation during face detection.
        /// </summary>
        private ImageFileOperationResult _fileOperationResult;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _path;

        public string Path
        {
            get { return _path; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly long _libraryId;

        public long LibraryId
        {
            get { return _libraryId; }
        }

        public JobPriority Priority
        {
            get { return _priority; }
        }

        /// <summary>
        /// Always false for this job type, distinguishing single-file jobs from directory scans
        /// through IImageScanningJob.
        /// </summary>
        public bool IsDirectoryScan
        {
            get { return false; }
        }

        private ILibraryService _libraryService;
        private INordetiaImageFileProcessor _fileProcessor;
        private IImageFileManagerService _imageFileManagerService;
        private IFaceDetectionService _faceDetectionService;
        /// <summary>
        /// Set in the constructor, to an empty rule set when no library folder matched the file's
        /// directory.
        /// </summary>
        private ScanRuleSet _applicableScanRules;
        private JobPriority _priority;
        private ILibraryFolderService _libraryFolderService;
        /// <summary>
        /// May be null when no folder matched, and is passed to TestFolderRulesRecursive as is.
        /// </summary>
        private LibraryFolder _applicableFolder;

        private readonly IImageFileUtilities _imageFileUtilities;

        /// <summary>
        /// Construction resolves services and loads the library, so it throws ArgumentNullException
        /// for a null result and InvalidOperationException when the library is missing.
        /// </summary>
        public FileScanJob(
            ImageFileOperationResult fileOperationResult,
            JobPriority jobPriority = JobPriority.High)
        {
            if (fileOperationResult == null)
                throw new ArgumentNullException(nameof(fileOperationResult));

            _logger.Debug("Ctor");
            // The guard avoids building the interpolated strings when debug logging is off.
            if (_logger.IsDebugEnabled)
            {
                if (fileOperationResult.ImageFile != null)
                {
                    _logger.Debug($"FileOperationResult.ImageFile.LibraryId = {fileOperationResult.ImageFile.LibraryId}, FileOperationResult.ImageFile.Path = {fileOperationResult.ImageFile.Path}");
                    _logger.Debug($"FileOperationResult.OperationType = {fileOperationResult?.OperationType}, FileOperationResult.ModificationType = {fileOperationResult.ModificationType}");
                }
            }

            this._fileOperationResult = fileOperationResult;
            // ImageFile is dereferenced here, so the result must carry a non-null ImageFile.
            _libraryId = fileOperationResult.ImageFile.LibraryId;

            _libraryService = MvvmCross.Mvx.IoCProvider.Resolve<ILibraryService>();
            _fileProcessor = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
            _imageFileManagerService = MvvmCross.Mvx.IoCProvider.Resolve<IImageFileManagerService>();
            _faceDetectionService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceDetectionService>();
            _libraryFolderService = MvvmCross.Mvx.IoCProvider.Resolve<ILibraryFolderService>();
            _imageFileUtilities = MvvmCross.Mvx.IoCProvider.Resolve<IImageFileUtilities>();
            _priority = jobPriority;

            // The library is loaded here only to derive the path and folder; ProcessFile reloads
            // it to detect a removal that happened after the job was created.
            var library = _libraryService.GetLibraryDeepLoad(LibraryId);
            _libraryService.ResolveFolders(library, false);

            if (library == null)
                throw new InvalidOperationException($"Unable to find library : {LibraryId}");

            _path = fileOperationResult.ImageFile.GetAbsoluteFilePath(library);

            _logger.Debug("File scan job : " + Path + "...");

            // The folder is matched by the file's directory, e.g. C:\Photos\Trips\a.jpg is looked
            // up as C:\Photos\Trips.
            _applicableFolder = _libraryFolderService.GetFolderByAbsolutePath(library, System.IO.Path.GetDirectoryName(Path));
            if (_applicableFolder == null)
            {
                _logger.Warn($"RuleSets : Unable to match ScanRules for {Path}.  Folder not found for library {library.Id} with a path of {library.Path}");
                _applicableScanRules = new ScanRuleSet(new List<ScanRule>());
            }
            else
            {
                _applicableScanRules = _libraryFolderService.GetScanRules(_applicableFolder);
            }
        }

        /// <summary>
        /// The report title uses only the file name, and ProcessFile runs under the file-scan
        /// category.
        /// </summary>
        public async Task Execute(System.Threading.CancellationToken token)
        {
            _logger.Debug("Beginning file scan job for file : {scanFile}", Path);
            await base.ExecuteWithReport(
                string.Format(StringResources.Task_FileScanJob, System.IO.Path.GetFileName(Path)),
                ProcessFile,
                StringResources.Task_Category_File_Scan);
        }

        private async Task ProcessFile()
        {
            // Reloading catches a library deleted while the job was queued; the job then ends
            // without recording any removal.
            var library = _libraryService.GetLibrary(LibraryId);
            if (library == null)
            {
                _logger.Info("The library with id {id} has been removed.  Aborting task.", LibraryId);
                return;
            }

            // A file outside the library's path also ends the job without removal or processing.
            if (!IOUtilities.IsSubPathOf(Path, library.Path))
            {
                _logger.Info("The file is not stored in the library {libraryPath}.  Aborting task.", Path, library.Path);
                return;
            }

            #region Re-evaluate scan rules

            var fileExtension = System.IO.Path.GetExtension(Path).ToLower();

            // Any one of these flags being true leads to the removal branch below.
            var shouldRemove = false;
            var shouldRemoveBasedOnSizeConstraints = false;
            var shouldRemoveBasedOnNameConstraints = false;
            var shouldRemoveBasedOnFolderConstraints = false;

            // A missing file sets the removal flag, so it is removed rather than processed.
            if (!System.IO.File.Exists(Path))
            {
                shouldRemove = true;
                _logger.Info($"{Path} The file does not exist.  Task will be been removed.");
            }

            // Remove because there is a folder-level rule that disables the folder
            if (!_libraryFolderService.TestFolderRulesRecursive(_applicableFolder))
            {
                shouldRemoveBasedOnFolderConstraints = true;
                _logger.Info($"{Path} Is disabled or skipped.  File will be removed.");
            }


            // The name test runs only when the folder is not disabled and the rules have name
            // exclusions, and it sees only the file name, e.g. "a.jpg".
            if (!shouldRemoveBasedOnFolderConstraints &&
                _applicableScanRules.HasFileNameExclusions &&
                !_applicableScanRules.TestFileName(System.IO.Path.GetFileName(Path)))
            {
                shouldRemoveBasedOnNameConstraints = true;
                _logger.Info($"{Path} Fails to match file name rules.  File will be removed.");
            }

            // The type test runs last and only when no other flag is set, so a missing or already
            // rejected file is never queried for its type.
            if (!shouldRemoveBasedOnFolderConstraints &&
                !shouldRemove &&
                !shouldRemoveBasedOnNameConstraints &&
                _applicableScanRules.HasFileTypeExclusions)
            {
                var fileType = _imageFileUtilities.GetImageFileType(Path);
                if (!_applicableScanRules.TestFileType(fileType))
                {
                    shouldRemoveBasedOnSizeConstraints = true;
                    _logger.Info($"{Path} Fails to match file type rule.  File will be removed.");
                }
            }

            if (shouldRemove ||
                shouldRemoveBasedOnSizeConstraints ||
                shouldRemoveBasedOnNameConstraints ||
                shouldRemoveBasedOnFolderConstraints)
            {
                // The manager records the removal; deeper cleanup runs only when the returned
                // image is marked Removed.
                var removalResult = _imageFileManagerService.FileRemoved(library, Path); // Sends message

                if (removalResult.NordetiaImage != null &&
                    removalResult.NordetiaImage.Status == NordetiaImageStatus.Removed)
                {
                    // Delete all associated faces, faceMatches, tags, and thumbnails
                    await _fileProcessor.CleanupNordetiaImageOnRemoval(removalResult.NordetiaImage);
                }

                // Returning here ensures a removed file is never sent to face detection or
                // processing.
                return;
            }

            #endregion

            // Images that do not need processing are skipped entirely, so neither face detection
            // nor ProcessNordetiaImage runs for them.
            if (EntityExtensions.RequiresProcessing(_fileOperationResult.NordetiaImage))
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug($"Preparing to execute face detection.  Operation type = {_fileOperationResult.OperationType}, modification type = {_fileOperationResult.ModificationType}");
                }

                // Orientation can be retrieved from the DisplayOrientation from the native image, as well as the NordetiaImage
                int originalImageExifOrientation = _fileOperationResult.NordetiaImage.ExifOrientation;

                // Dont use exif orientation if forcing a hash rebuild
                if (_fileOperationResult.ModificationType == ImageFileModificationType.Hash)
                {
                    _fileOperationResult.NordetiaImage.ExifOrientation = 0;
                }

                // Check for faces in image
                var faceDetectionResult =
                    await _faceDetectionService.DetectFacesInImage(
                        _fileOperationResult.NordetiaImage,
                        _fileOperationResult.ImageFile);

                // restore orientation
                _fileOperationResult.NordetiaImage.ExifOrientation = originalImageExifOrientation;

                // ProcessNordetiaImage receives the detection result that was computed under the
                // temporary orientation.
                await _fileProcessor.ProcessNordetiaImage(_fileOperationResult, faceDetectionResult, true);
            }
            else
            {
                _logger.Debug("Processing ancillary image file.  Face detection step is being skipped");
            }
        }
    }
}
