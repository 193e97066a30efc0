/*
 * Scans one image file reported by a file operation and either removes it from the catalog or
 * processes it. The constructor does the lookups up front: it resolves services, deep-loads the
 * library, builds the absolute path, and picks the covering folder and its scan rules. Execute
 * later reloads the library and applies the folder, name and type rules. It then either records
 * the removal and cleans up the image, or runs face detection and processing and publishes a
 * completion message.
 */
using System;

using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LinqKit;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using NLog;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public class FileScanJob : BaseJob, IImageScanningJob
    {
        /// <summary>
        /// The operation result that triggered the scan. Its image and file are used both to build
        /// the path here and for processing in Execute, without being reloaded.
        /// </summary>
        private ImageFileOperationResult fileOperationResult;
        private ILibraryService libraryService;
        private INordetiaImageFileProcessor nordetiaImageFileProcessor;
        private IImageFileManagerService imageFileManagerService;
        private IFaceDetectionService faceDetectionService;
        /// <summary>
        /// The scan rules of the folder holding the file, fixed at construction. Execute uses them
        /// for the file name and file type exclusions.
        /// </summary>
        private ScanRuleSet ruleSet;
        private ILibraryFolderService libraryFolderService;
        private LibraryFolder folder;
        private JobPriority jobPriority;
        private FaceScanMode faceScanMode;
        private bool forceRescan;
        private readonly IImageFileUtilities imageFileUtilities;

        public string Path { get; }
        public long LibraryId { get; }

        public JobPriority Priority
        {
            get { return jobPriority; }
        }

        public bool IsDirectoryScan
        {
            get { return false; }
        }

        /// <summary>
        /// Throws when the result is null or its library is missing, so a bad request fails when
        /// the job is created rather than on the worker thread. The default priority is High, which
        /// makes the manager cancel and later rerun a running lower-priority job that is not
        /// cooperatively pausable.
        /// </summary>
        public FileScanJob(ImageFileOperationResult fileOperationResult, JobPriority jobPriority = JobPriority.High, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces, bool forceRescan = false)
        {
            if (fileOperationResult == null) throw new ArgumentNullException("fileOperationResult");

            logger.Debug("FileScanJob()");
            if (logger.IsDebugEnabled)
            {
                if (fileOperationResult.ImageFile != null)
                {
                    logger.Debug($"LibraryId=> {fileOperationResult.ImageFile.LibraryId}; Path=> '{fileOperationResult.ImageFile.Path}',");
                    logger.Debug($"Operation=> {fileOperationResult?.OperationType}; ModificationType=> '{fileOperationResult.ModificationType}'");
                }
            }
            this.fileOperationResult = fileOperationResult;
            LibraryId = fileOperationResult.ImageFile.LibraryId;

            libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();

            nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
            imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
            faceDetectionService = Mvx.IoCProvider.Resolve<IFaceDetectionService>();
            libraryFolderService = Mvx.IoCProvider.Resolve<ILibraryFolderService>();

            imageFileUtilities = Mvx.IoCProvider.Resolve<IImageFileUtilities>();

            this.jobPriority = jobPriority;
            this.faceScanMode = faceScanMode;
            this.forceRescan = forceRescan;

            Library library = libraryService.GetLibraryDeepLoad(LibraryId);
            if (library == null)
            {
                throw new InvalidOperationException($"Could not find library for Id {LibraryId}");
            }

            libraryService.ResolveFolders(library, false);

            /*
         * because the new image file path did not exist as a DB record, the child folder record was never attached to the graph - it has a null id.
         * Previously, this was null referenced, causing the found rule set to be invalid.
         * This should now yield the correct folder (or cant find one but will definitely be 1 level below the root, at least - so indexing will occur correctly)
         * ResolveFolders() resolves the disconnected folders on the library retrieved by the deep load call above.
         */
            Path = IOUtilities.GetLongPathIfAvailable(fileOperationResult.ImageFile.GetAbsoluteFilePath(library));
            logger.Debug("Image Absolute Path=>'" + Path + "'");
            // The folder is looked up from the directory of the absolute path. For
            // Library\Trips\a.jpg the lookup is Library\Trips, and a miss leaves folder null.
            folder = libraryFolderService.GetFolderByAbsolutePath(library, System.IO.Path.GetDirectoryName(Path));
            if (folder == null)
            {
                logger.Warn($"Warning: Unable to load a Library Folder for image path '{Path}'. Library Id: {library.Id}, Library Path: '{library.Path}'");
                // An empty rule list is used so that Execute can call the rule checks without a
                // null test.
                ruleSet = new ScanRuleSet(new System.Collections.Generic.List<ScanRule>());
            }
            else
                ruleSet = libraryFolderService.GetScanRules(folder);
        }

        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The token is never consulted, so a cancel from BackgroundJobManager lets the scan run to
        /// the end. The manager then sees the cancellation, leaves the job queued and runs it
        /// again.
        /// </summary>
        public async Task Execute(CancellationToken token)
        {
            logger.Debug("Execute() Path=>'{0}'", Path);
            await ExecuteWithReport(string.Format(Resources.Strings.Task_FileScanJob, System.IO.Path.GetFileName(Path)),
                async () =>
                {
                    // The library is reloaded rather than reusing the deep-loaded graph. A library
                    // deleted since queuing ends the job with no removal and no message.
                    Library library = libraryService.GetLibrary(LibraryId);
                    if (library == null)
                    {
                        logger.Info("No library found for id {0}", LibraryId);
                        return;
                    }

                    // The path is checked against the freshly loaded library. A file outside its
                    // path is ignored and not removed.
                    if (!IOUtilities.IsSubPathOf(Path, library.Path))
                    {
                        logger.Info("Path {0} is not a subpath of {1}", Path, library.Path);
                        return;
                    }

                    string fileExt = System.IO.Path.GetExtension(Path).ToLower();
                    bool fileDoesNotExist = false;
                    bool fileIsExcludedByTypeRule = false;
                    bool fileIsExcludedByNameRule = false;
                    bool fileIsExcludedByFolderRule = false;

                    // A missing file is flagged, not returned on, and the folder and name checks
                    // still run. Several flags can therefore be set at once, but all of them lead
                    // to the same single removal below.
                    if (!File.Exists(Path))
                    {
                        fileDoesNotExist = true;
                        logger.Info("The file " + Path + " did not exist! Will clean up instead");
                    }

                    if (folder == null)
                    {
                        // No configured folder covers this file's path, so no folder rule applies
                        // and the file stays in the catalog.
                        logger.Warn("No library folder matched '{0}'. Leaving the file in the catalog.", Path);
                    }
                    else if (!libraryFolderService.TestFolderRulesRecursive(folder))
                    {
                        // A failed folder rule skips the name and type checks, since the file is
                        // removed either way.
                        fileIsExcludedByFolderRule = true;
                        logger.Info("The file " + Path + " excluded by a folder name rule.");
                    }

                    if (!fileIsExcludedByFolderRule)
                    {
                        if (ruleSet.HasFileNameExclusions && !ruleSet.TestFileName(System.IO.Path.GetFileName(Path)))
                        {
                            fileIsExcludedByNameRule = true;
                            logger.Info("The file " + Path + " excluded by a file name rule.");
                        }
                    }

                    if (!fileIsExcludedByFolderRule)
                    {
                        if (!fileDoesNotExist)
                        {
                            if (!fileIsExcludedByNameRule)
                            {
                                if (ruleSet.HasFileTypeExclusions)
                                {
                                    // The type check runs last. It runs only for an existing file
                                    // that no folder or name rule has already excluded, and only
                                    // when the rule set has type exclusions.
                                    if (!ruleSet.TestFileType(imageFileUtilities.GetImageFileType(Path)))
                                    {
                                        fileIsExcludedByTypeRule = true;
                                        logger.Info("The file " + Path + " excluded by a file type rule.");
                                    }
                                }
                            }
                        }
                    }

                    // Any exclusion removes the file record. The image is cleaned up only when
                    // that removal leaves it Removed.
                    if (fileDoesNotExist | fileIsExcludedByTypeRule | fileIsExcludedByNameRule | fileIsExcludedByFolderRule)
                    {
                        // The file matches a configured exclusion rule, so it must be
                        // removed (and, if it was the last non-deleted copy, cleaned up) from the catalog.
                        ImageFileOperationResult removalOperationResult = imageFileManagerService.FileRemoved(library, Path);
                        // FileRemoved may return no image. The image is cleaned up only when one
                        // is returned and it is in Removed status.
                        if (removalOperationResult.NordetiaImage != null && removalOperationResult.NordetiaImage.Status == NordetiaImageStatus.Removed)
                        {
                            await nordetiaImageFileProcessor.CleanupNordetiaImageOnRemoval(removalOperationResult.NordetiaImage);
                        }
                    }
                    else
                    {
                        // This is decided from the image captured at construction, not from a
                        // fresh load. A file needing no processing is skipped, but the completion
                        // message is still sent.
                        if (fileOperationResult.NordetiaImage.RequiresProcessing())
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("OperationType: {0}. ModificationType: '{1}'", fileOperationResult.OperationType, fileOperationResult.ModificationType);
                            }

                            // When the content hash changed, the orientation is reset to 0 so that
                            // neither detection nor processing uses the value stored for the
                            // earlier content.
                            if (fileOperationResult.ModificationType == ImageFileModificationType.Hash)
                                fileOperationResult.NordetiaImage.ExifOrientation = 0;

                            // Detection runs first, and its result goes to the processor along
                            // with the face scan mode and the force-rescan flag from the
                            // constructor.
                            ImageFaceDetectionResult imageFaceDetectionResult = await faceDetectionService.DetectFacesInImage(fileOperationResult.NordetiaImage, fileOperationResult.ImageFile);
                            await nordetiaImageFileProcessor.ProcessNordetiaImage(fileOperationResult, imageFaceDetectionResult, true, faceScanMode, forceRescan);
                        }
                        else
                        {
                            logger.Debug("The file did not require processing and was skipped");
                        }

                        IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
                        // Sent only on this non-removal path and carries the image id. Early
                        // returns and removals publish nothing.
                        messenger.Publish(new FileScanCompletedMessage(this, fileOperationResult.NordetiaImage.Id));
                    }
                },
                Resources.Strings.Task_Category_Scan_For_Changes);
        }
    }
}
