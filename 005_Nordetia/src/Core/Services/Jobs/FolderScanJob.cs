/*
 * Compares one library folder on disk with the database records of its image files and brings the
 * two back in line: new, changed or re-sidecared files go through the file manager and face
 * detection, and records of vanished or rule-excluded files or folders are removed. Execute wraps
 * ScanAsync, takes a dirty-metadata baseline first and publishes a completion message afterwards
 * unless cancelled. ScanAsync checks the folder and library, sets up the shared progress object
 * (counting files up front unless resuming), calls the recursive ScanFolder and then drops records
 * of sub-folders that no longer exist. ScanFolder computes a per-folder delta, feeds the files
 * into the face detection service with throttling, drains the results through ProcessSdkResult and
 * only then runs ConsolidateImports. The progress object and the _hasIssues flag are shared by
 * every level of the recursion, and folder IDs recorded as completed are skipped when a job is
 * resumed with the same progress object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using Zejji.Entity;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using NLog;
using Nordetia.Core.Imaging;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// A queued scan of one folder; every dependency is resolved from the MvvmCross IoC container
    /// by field initializers when the instance is built, so the container must be set up before any
    /// job is constructed.
    /// </summary>
    public class FolderScanJob : BaseJob, IImageScanningJob
    {
        /// <summary>
        /// Raised from ScanFolder once per folder whose files were fully processed and
        /// consolidated, carrying the running processed count at that point.
        /// </summary>
        public event EventHandler<OnFolderScanCompletedEventArgs> FolderScanCompleted;

        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        // Dependencies
        private readonly ILicenseManagerService licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
        /// <summary>
        /// Used to work out a file's image type for the type-exclusion rules and to map a proxy
        /// file name back to its source file name.
        /// </summary>
        private readonly Services.Imaging.IImageFileUtilities _imageFileUtilities = Mvx.IoCProvider.Resolve<Services.Imaging.IImageFileUtilities>();

        /// <summary>
        /// Fixed at construction; nothing in the job changes _currentPriority afterwards.
        /// </summary>
        public JobPriority Priority => _currentPriority;

        /// <summary>
        /// When set, every known in-scope file is re-added to the delta and each image's Version is
        /// bumped before RequiresProcessing is asked, and the flag is also passed on to
        /// ProcessNordetiaImage.
        /// </summary>
        private bool _forceRescanAll;
        /// <summary>
        /// Only passed through to ProcessNordetiaImage for each detection result.
        /// </summary>
        private bool _submitSdkFaces;
        private JobPriority _currentPriority;
        /// <summary>
        /// One progress object is shared by the whole recursive scan; a caller can pass one in to
        /// resume, and a null value makes ScanAsync build a fresh one with a full file count.
        /// </summary>
        private FolderScanJobProgress _folderScanJobProgress;

        /// <summary>
        /// The full path to the folder
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// The ID of the library this folder belongs to
        /// </summary>
        public long LibraryId { get; }
        
        /// <summary>
        /// Meaningless for a folder scan, but required by the interface.
        /// </summary>
        public FileSystemChangeType ChangeType => FileSystemChangeType.Created;

        /// <summary>
        /// Meaningless for a folder scan, but required by the interface.
        /// </summary>
        public bool IsDirectoryScan => true;

        /// <summary>
        /// Initializes a new instance of <see cref="FolderScanJob"/>.
        /// </summary>
        /// <param name="libraryId">The ID of the library this folder belongs to</param>
        /// <param name="folderPath">The full path to the folder</param>
        /// <param name="jobPriority">The priority at which the job should be queued</param>
        public FolderScanJob(long libraryId, string folderPath, bool forceRescanAll = false, JobPriority jobPriority = JobPriority.Normal, 
            bool submitSdkFaces = true,
            FolderScanJobProgress jobProgress = null)
        {
            // Null checks
            _ = folderPath ?? throw new ArgumentNullException(nameof(folderPath));

            // Kept exactly as given; ScanAsync compares it with library.Path using ordinary string
            // equality, so a different trailing separator or casing does not count as the library
            // root.
            Path = folderPath;
            LibraryId = libraryId;

            // These options stay fixed for the job's lifetime and apply at every level of the
            // recursive scan.
            _forceRescanAll = forceRescanAll;
            _currentPriority = jobPriority;
            _submitSdkFaces = submitSdkFaces;
            _folderScanJobProgress = jobProgress;
        }

        /// <summary>
        /// Form used by the job queue and the scheduled library scan: the face scan mode is handed
        /// to the image processor, and sub-folders are scanned only when recursive is set.
        /// </summary>
        public FolderScanJob(long libraryId, string folderPath, bool forceRescan, JobPriority jobPriority, FaceScanMode faceScanMode, bool recursive,
            string note = null, bool isUserInitiated = false, bool isPendingResume = false)
            : this(libraryId, folderPath, forceRescan, jobPriority)
        {
            // The chained constructor leaves submitSdkFaces at true and the progress object null,
            // so a job built this way always counts files afresh on its first run.
            _faceScanMode = faceScanMode;
            _recursive = recursive;
            _isUserInitiated = isUserInitiated;
        }

        /// <summary>
        /// Defaults for jobs built with the first constructor: faces are scanned in AddNewFaces
        /// mode and sub-folders are always entered.
        /// </summary>
        private FaceScanMode _faceScanMode = FaceScanMode.AddNewFaces;
        private bool _recursive = true;
        /// <summary>
        /// Decides whether exports are deferred at the start of Execute, and is carried in the
        /// completion message.
        /// </summary>
        private bool _isUserInitiated;
        /// <summary>
        /// Set by any caught per-file or per-folder error and by an exception escaping ScanAsync;
        /// it does not stop the scan, it is only reported in FolderScanCompletedMessage.
        /// </summary>
        private bool _hasIssues;
        /// <summary>
        /// Nullable so that the baseline is taken only on the first Execute; a job run again after
        /// cancellation keeps comparing against the count from before its first attempt.
        /// </summary>
        private int? _dirtyMetadataImagesCountBefore;

        // Dependencies
        private readonly Zejji.Entity.IDbContextScopeFactory _dbContextScopeFactory = Mvx.IoCProvider.Resolve<Zejji.Entity.IDbContextScopeFactory>();
        /// <summary>
        /// Services used by the scan itself, resolved the same way as the two fields above.
        /// </summary>
        private readonly IDirectoryEnumeratorService _directoryService = Mvx.IoCProvider.Resolve<IDirectoryEnumeratorService>();
        private readonly ILibraryService _libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
        private readonly ILibraryFolderService _folderService = Mvx.IoCProvider.Resolve<ILibraryFolderService>();
        private readonly INordetiaImageService _imageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
        private readonly IImageFileService _imageFileService = Mvx.IoCProvider.Resolve<IImageFileService>();
        private readonly IImageFileManagerService _imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
        private readonly INordetiaImageFileProcessor _fileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
        private readonly ISettingsService _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
        private readonly IFaceDetectionService _faceDetectionService = Mvx.IoCProvider.Resolve<IFaceDetectionService>();
        private readonly IDialogService _dialogService = Mvx.IoCProvider.Resolve<IDialogService>();

        /// <summary>
        /// Runs the scan and, unless it was cancelled (the job is then run again), publishes
        /// FolderScanCompletedMessage. A user-initiated scan holds dirty-metadata exports back
        /// until the post-scan prompt, which ends the deferral.
        /// </summary>
        public async Task Execute(CancellationToken token)
        {
            // Only user-initiated scans start the deferral, and it is started before the baseline
            // count is read; nothing in Execute ends it.
            if (_isUserInitiated)
                Mvx.IoCProvider.Resolve<IJobQueue>().BeginDeferDirtyMetadataExports();
            // ??= reads the count only when no baseline exists yet, e.g. a baseline of 10 taken on
            // the first run stays 10 when the job is run again.
            _dirtyMetadataImagesCountBefore ??= await _imageService.GetMetadataDirtyImagesCount();
            try
            {
                // Any exception escaping the scan marks the job as having issues and is rethrown
                // to the queue, while the finally block below still publishes the completion
                // message unless cancellation was requested.
                await ScanAsync(token);
            }
            catch (Exception)
            {
                _hasIssues = true;
                throw;
            }
            finally
            {
                // A cancelled run publishes nothing, so listeners only see the message from the
                // run that finishes.
                if (!token.IsCancellationRequested)
                {
                    // Counts only images that became metadata-dirty during the scan, clamped at
                    // zero: a baseline of 12 and a current count of 15 give 3, while 12 and 9 give
                    // -3, reported as 0.
                    int newDirtyMetadataImagesCount = Math.Max(0, await _imageService.GetMetadataDirtyImagesCount() - _dirtyMetadataImagesCountBefore.Value);
                    Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new FolderScanCompletedMessage(this, LibraryId, Path, _hasIssues, newDirtyMetadataImagesCount, _isUserInitiated));
                }
            }
        }

        private async Task ScanAsync(CancellationToken token)
        {
            _logger.Debug("Scanning folder: {0}", Path);
            // A missing folder raises a user alert and then an exception, which Execute turns into
            // _hasIssues before rethrowing.
            if (!Directory.Exists(Path))
            {
                _logger.Warn("Attempted to scan nonexistent folder: {0}", Path);
                _dialogService.DispatchAlertDialog(string.Format(Strings.Task_FolderScanJob_RemoteDeviceUnavailable, Path));
                throw new Exception($"Attempted to scan nonexistent folder: {Path}.");
            }

            // Load the library by its ID
            _libraryService.ResolveFolders(LibraryId, false);
            // A null library ends the scan without error, so the completion message still goes out
            // with no issues.
            var library = _libraryService.GetLibraryDeepLoad(LibraryId);
            if (library == null)
            {
                _logger.Info("Skipping scan as library no longer exists. LibraryId = {0}", LibraryId);
                return;
            }

            // If this is the root folder being requested
            if (Path.Equals(library.Path))
            {
                // Only a scan of the library root repairs stored image file paths, and this
                // happens before any folder entity is loaded; failures are only logged inside
                // FixImageFilePaths.
                await FixImageFilePaths(library);
            }

            // Skip the scan if the folder isn't in this library at all
            if (!IOUtilities.IsSubPathOf(Path, library.Path))
            {
                // A path outside the library returns quietly, before any progress object or task
                // ID is created.
                _logger.Info("Skipping scan as path is not within library. Path = {0}, Library.Path = {1}", Path, library.Path);
                return;
            }

            // Load the parent folder entity
            var folder = _folderService.GetFolderByAbsolutePath(library, Path);

            // A fresh job counts every supported file in the folder tree first, so progress
            // reports have a total; the count respects folder inclusion and folder-name rules but
            // not file-name or file-type rules.
            if (_folderScanJobProgress == null)
            {
                _folderScanJobProgress = new FolderScanJobProgress();
                _folderScanJobProgress.ProgressCounters.TotalApplicableFiles = CountTotalApplicableFiles(folder, token);
                _folderScanJobProgress.ProgressCounters.ProcessedImageCount = 0;
                _logger.Debug($"There are {_folderScanJobProgress.ProgressCounters.TotalApplicableFiles} applicable files in this job.");
            }
            else
            {
                _logger.Info("Resuming folder scan");
                // A resumed job whose total was lost or never set (zero or less) is recounted,
                // while its processed count and completed folder IDs are kept.
                if (_folderScanJobProgress.ProgressCounters.TotalApplicableFiles <= 0) // If the calling service has unloaded the job, this could have been lost.
                    _folderScanJobProgress.ProgressCounters.TotalApplicableFiles = CountTotalApplicableFiles(folder, token);
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug($"FolderScanJobProgress: Folders Already completed {_folderScanJobProgress.CompletedLibraryFolderIds?.Count}");
                    _logger.Debug($"FolderScanJobProgress: Total Images: {_folderScanJobProgress.ProgressCounters.TotalApplicableFiles}");
                    _logger.Debug($"FolderScanJobProgress: Processed Images: {_folderScanJobProgress.ProgressCounters.ProcessedImageCount}");
                }
            }

            // Each run takes a new task ID, even when resuming; the finally block below completes
            // that ID whether the scan ends normally or throws.
            _folderScanJobProgress.ProgressCounters.TaskId = TaskReportingService.GetTaskId();

            try
            {
                // Only scan the folder if the scan rules apply to it
                if (_folderService.TestFolderRulesRecursive(folder))
                {
                    // The whole folder tree is scanned only when the rules allow it; the stale
                    // sub-folder check below runs either way.
                    ScanFolder(_folderService.GetFolderByAbsolutePath(library, Path), token);
                }

                // Compute the folder path relative to the library path.
                string folderRelativePath = IOUtilities.MakeRelativePath(Path, library.Path);

                // Capture a list of the sub-folders for this folder on the library
                List<string> previouslyKnownSubFolders = new List<string>();
                // The read-only scope wraps only the query for child folders that still have image
                // records.
                using (IDbContextReadOnlyScope dbContextScope = _dbContextScopeFactory.CreateReadOnly())
                {
                    // Returns library-relative paths of sub-folders below this folder that own
                    // image records; each is combined with library.Path to test whether it still
                    // exists on disk.
                    previouslyKnownSubFolders = await _imageService.LoadDistinctChildFoldersOfImages(library.Id, folderRelativePath);
                }

                // Remove any previously known sub-folders that no longer exist
                foreach (var knownSubFolder in previouslyKnownSubFolders)
                {
                    // The combined path gets the same PathAdapter adjustment that ScanFolder
                    // applies before it checks a directory.
                    string subFolderAbsolutePath = PathAdapter.GetAdjustedPath(System.IO.Path.Combine(library.Path, knownSubFolder));
                    if (!Directory.Exists(subFolderAbsolutePath))
                    {
                        // Re-checking the scanned folder tells a deleted sub-folder apart from the
                        // whole folder having vanished mid-scan; in the latter case the scan
                        // alerts and throws instead of removing the records of every sub-folder.
                        if (Directory.Exists(Path))
                        {
                            _logger.Info("Check previously known directory for deletions. subFolderAbsolutePath = {0}", subFolderAbsolutePath);
                            // Passing true removes the image records of the missing folder and of
                            // every folder below it.
                            await FolderRemoved(library, subFolderAbsolutePath, true);
                        }
                        else
                        {
                            _logger.Trace("Attempted to scan nonexistent folder.");
                            _dialogService.DispatchAlertDialog(string.Format(Strings.Task_FolderScanJob_RemoteDeviceUnavailable, Path));
                            throw new Exception($"Attempted to scan nonexistent folder: {Path}.");
                        }
                    }
                }
            }
            finally
            {
                // Completing the task in finally keeps the task reporting service from showing a
                // scan that never ends when an exception escapes.
                TaskReportingService.TaskCompleted(_folderScanJobProgress.ProgressCounters.TaskId);
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed path repair never stops the root folder
        /// scan that follows.
        /// </summary>
        private async Task FixImageFilePaths(Library library)
        {
            _logger.Debug("Fixing image file paths of the library");

            try
            {
                // The service returns how many image file records had their paths changed; the
                // value is only logged.
                int fixedImageFileCount = await _imageFileService.FixImageFilePaths(library.Id);
                _logger.Debug($"Fixed {fixedImageFileCount} image file paths");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error fixing image file paths");
            }
        }

        /// <summary>
        /// Scans one folder and then, depth first, its included sub-folders; all errors are caught
        /// here and turned into _hasIssues, so one failing folder does not stop its siblings in the
        /// parent's loop.
        /// </summary>
        private void ScanFolder(Nordetia.Repository.Models.LibraryFolder folder, CancellationToken ct)
        {
            // The adjusted path is used for every disk access in this method, and also as the base
            // for the library-relative path used in database queries.
            string adjustedPath = Nordetia.Core.Utility.PathAdapter.GetAdjustedPath(folder.Path);
            Library library = folder.GetParentLibrary();

            _logger.Debug("Starting scan on folder: {0}", adjustedPath);

            // A missing folder returns without being marked completed and without entering its
            // sub-folders.
            if (!Directory.Exists(adjustedPath))
            {
                _logger.Warn("Skipping scan of nonexistent folder: {0}", adjustedPath);
                return;
            }

            try
            {
                // And check validity against scanning rules for this folder
                ScanRuleSet scanRules = _folderService.GetScanRules(folder);

                // Folders recorded as completed by an earlier run with the same progress object
                // skip the file work, but still fall through to the sub-folder recursion below.
                if (!_folderScanJobProgress.CompletedLibraryFolderIds.Contains(folder.Id))
                {
                    TaskReportingService.ReportOngoingEvent(
                        _folderScanJobProgress.ProgressCounters.TaskId,
                        string.Format(Strings.Task_FolderScanJob_ScanningFolder, adjustedPath),
                        Strings.Task_Category_Folder_Scan
                    );

                    _logger.Trace("Scanning library folder: {0}", folder);

                    string folderRelativePath = IOUtilities.MakeRelativePath(adjustedPath, library.Path);
                    List<ImageFile> currentlyKnownImageFiles;
                    using (IDbContextReadOnlyScope dbContextScope = _dbContextScopeFactory.CreateReadOnly())
                    {
                        // false limits the query to records directly in this folder, since
                        // sub-folders are handled by their own recursive call.
                        currentlyKnownImageFiles = _imageService.GetNordetiaImageFilesInFolder(library.Id, folderRelativePath, false).ToList();
                    }
                    _logger.Trace("CurrentlyKnownImageFiles.Count = {0}", currentlyKnownImageFiles?.Count);

                    // Enumerate the files in the directory by using a non-recursive query so we can control when to enter sub-folders
                    FileData[] filesInDirectory = _directoryService.EnumerateFiles(adjustedPath).FilterForSupportedFileTypes().ToArray();
                    // Without the RAW licence feature the directory is enumerated again without
                    // RAW types, so RAW files are neither new files nor counted as on disk; the
                    // enumerations made here stay non-recursive.
                    if (!licenseManagerService.IsFeatureSupported(SupportedFeature.ScanRAWFiles))
                    {
                        filesInDirectory = _directoryService.EnumerateFiles(adjustedPath).FilterForSupportedFileTypesWithoutRaw().ToArray();
                    }
                    // Sidecar XMP files of this folder are kept separately so known records can be
                    // checked for new or changed sidecars.
                    FileData[] xmpSidecarFiles = _directoryService.EnumerateFiles(adjustedPath).FilterForXmpSidecarFiles().ToArray();

                    // Filter the list of files to exclude any files with filename or file type we aren't interested in
                    var actualFilesInFolder = new HashSet<string>(from f in filesInDirectory select f.Path);
                    // On-disk files that fail the rules are collected here rather than removed
                    // from actualFilesInFolder, because a HashSet cannot be changed while a
                    // foreach is enumerating it.
                    HashSet<string> excludedFilesInFolder = new HashSet<string>();

                    _logger.Trace("actualFilesInFolder.Count = {0}", actualFilesInFolder?.Count);

                    foreach (var file in actualFilesInFolder)
                    {
                        // Skip non-matching file names (Regex)
                        if (!scanRules.TestFileName(System.IO.Path.GetFileName(file)))
                        {
                            // The file-name test runs on every on-disk file, whether or not the
                            // rule set has name exclusions.
                            excludedFilesInFolder.Add(file);
                            _logger.Info($"Skip non-matching file name (Regex): {file}");
                            continue;
                        }

                        // Check if the current scan rule set has file type exclusions
                        if (scanRules.HasFileTypeExclusions)
                        {
                            // Skip excluded file types
                            if (!scanRules.TestFileType(_imageFileUtilities.GetImageFileType(file)))
                            {
                                // The file type is only worked out when the rule set has type
                                // exclusions, so files are not inspected needlessly.
                                excludedFilesInFolder.Add(file);
                                _logger.Info($"Skip excluded file type: {file}");
                                continue;
                            }
                        }
                    }

                    _logger.Trace("Collate added and removed image files");

                    // Lists of files to add and remove, to collate modifcations to the database library image records
                    List<ImageFile> addedImageFiles = new List<ImageFile>();
                    // addedImageFiles collects known records that must be reimported;
                    // removedImageFiles collects records handed to ConsolidateImports once the
                    // folder's detection work is done.
                    List<ImageFile> removedImageFiles = new List<ImageFile>();

                    _logger.Trace("Compute the delta");
                    // Each known record ends up in exactly one branch: missing on disk, excluded
                    // by a rule, or in scope, where it may be re-added.
                    foreach (var currentImageFileLibraryEntityRecord in currentlyKnownImageFiles)
                    {
                        string currentImageFileLibraryEntityRecordAbsoluteFilePath = currentImageFileLibraryEntityRecord.GetAbsoluteFilePath();
                        _logger.Trace("currentImageFileLibraryRecordAbsoluteFilePath = {0}", currentImageFileLibraryEntityRecordAbsoluteFilePath);

                        bool isCurrentRecordExcludedFromScan = false;
                        bool isCurrentRecordExcludedFromScanViaFileNameExclusionRule = false;
                        bool isCurrentRecordExcludedFromScanviaFileTypeExclusionRule = false;

                        // Skip non-existent files
                        if (!File.Exists(currentImageFileLibraryEntityRecordAbsoluteFilePath))
                        {
                            // A missing file still goes through the name test below, but the type
                            // test is skipped and the missing-file branch wins.
                            _logger.Info("Non-existent file {0} found in library so mark it as removed. It will be removed by ConsolidateImports", currentImageFileLibraryEntityRecordAbsoluteFilePath);
                            isCurrentRecordExcludedFromScan = true;
                        }

                        // Skip non-matching file names (Regex) via exclusion rules
                        if (scanRules.HasFileNameExclusions && !scanRules.TestFileName(currentImageFileLibraryEntityRecord.Name))
                        {
                            // Unlike the on-disk loop, known records are only name-tested when the
                            // rule set has name exclusions, and they are tested by record Name
                            // rather than by the file name taken from the path.
                            isCurrentRecordExcludedFromScanViaFileNameExclusionRule = true;
                            _logger.Info($"Skip non-matching file name (Regex) in exclusion known file name: {currentImageFileLibraryEntityRecordAbsoluteFilePath}");
                        }

                        // Check if the current scan rule set has file type exclusions
                        if (!isCurrentRecordExcludedFromScan && !isCurrentRecordExcludedFromScanViaFileNameExclusionRule && scanRules.HasFileTypeExclusions)
                        {
                            // Skip previously known excluded file types
                            if (!scanRules.TestFileType(_imageFileUtilities.GetImageFileType(currentImageFileLibraryEntityRecordAbsoluteFilePath)))
                            {
                                // Reached only for existing records not already excluded by name,
                                // so no file type is read for missing files.
                                isCurrentRecordExcludedFromScanviaFileTypeExclusionRule = true;
                                _logger.Info($"Skip non-matching file type in exclusion known file name: {currentImageFileLibraryEntityRecordAbsoluteFilePath}");
                            }
                        }

                        // Records of files that no longer exist are marked for removal
                        if (isCurrentRecordExcludedFromScan)
                        {
                            // Records of missing files are removed; their paths are not in
                            // actualFilesInFolder anyway, as they were not found on disk.
                            _logger.Trace($"Current Record Excluded From Scan: Scan Known '{currentImageFileLibraryEntityRecordAbsoluteFilePath}'");
                            removedImageFiles.Add(currentImageFileLibraryEntityRecord);
                        }
                        else if (isCurrentRecordExcludedFromScanviaFileTypeExclusionRule | isCurrentRecordExcludedFromScanViaFileNameExclusionRule)
                        {
                            // Records excluded by the scan rules are marked for removal and not scanned again
                            _logger.Trace($"{currentImageFileLibraryEntityRecordAbsoluteFilePath} is excluded by the scan rules");
                            // Records excluded by a rule are removed, and their paths go into the
                            // excluded set so neither the new-file list nor the added list can
                            // bring them back into filesToProcess.
                            removedImageFiles.Add(currentImageFileLibraryEntityRecord);
                            excludedFilesInFolder.Add(currentImageFileLibraryEntityRecordAbsoluteFilePath);
                            actualFilesInFolder.Remove(currentImageFileLibraryEntityRecordAbsoluteFilePath);
                        }
                        else
                        {
                            // An in-scope known file is taken out of the new-file set; it only
                            // reaches filesToProcess again if a branch below adds its record.
                            actualFilesInFolder.Remove(currentImageFileLibraryEntityRecordAbsoluteFilePath);

                            // File exists and is in scope so check to see if it should be updated
                            if (_forceRescanAll)
                            {
                                // Whether the file has been changed or not, force a modfication
                                _logger.Trace($"Force Reimport of File {currentImageFileLibraryEntityRecordAbsoluteFilePath} on Rescan All");
                                // Under force rescan every in-scope known file is reprocessed,
                                // whatever its timestamps.
                                addedImageFiles.Add(currentImageFileLibraryEntityRecord);
                            }
                            else
                            {
                                // Check whether the underlying file has been written since it was last imported
                                DateTime imageFileActualLastWriteTime = IOUtilities.GetFileLastWriteTimeUtc(currentImageFileLibraryEntityRecordAbsoluteFilePath);
                                // A file written after its recorded write time is reimported, e.g.
                                // a disk time of 10:05 against a recorded 10:00; an equal or older
                                // time falls through to the sidecar check.
                                bool hasRecentlyUpdatedRawFile = imageFileActualLastWriteTime > currentImageFileLibraryEntityRecord.FileLastWriteTimeUtc;
                                if (hasRecentlyUpdatedRawFile)
                                {
                                    _logger.Trace($"Update File in Library with Recently Updated Raw File {currentImageFileLibraryEntityRecordAbsoluteFilePath}");
                                    addedImageFiles.Add(currentImageFileLibraryEntityRecord);
                                }
                                else
                                {

                                    // Next test if file type supports a sidecar (xmp) file
                                    bool isSidecarMetadataFileSupported = currentImageFileLibraryEntityRecord.NordetiaImage.Type.IsFeatureMetadataSupported(MetadataFeatures.ReadSidecarXmp);
                                    // Only image types able to read sidecar XMP are checked; other
                                    // unchanged files are left alone.
                                    if (isSidecarMetadataFileSupported) // Short circuit for supported file types
                                    {
                                        // Matches by base name, so a sidecar named a.xmp matches a
                                        // record whose Name is a.
                                        FileData imageFileSidecarXmpFileData = xmpSidecarFiles.FirstOrDefault(s => System.IO.Path.GetFileNameWithoutExtension(s.Name) == currentImageFileLibraryEntityRecord.Name);
                                        // An unchanged image with no sidecar is not reprocessed.
                                        if (imageFileSidecarXmpFileData != null) // Only update the file if it has a sidecar
                                        {
                                            DateTime? imageFileSidecarXmpLastWriteTime = currentImageFileLibraryEntityRecord.SidecarFileLastWriteTimeUtc;
                                            // A sidecar with no recorded write time has not been
                                            // imported before, so the record is re-added.
                                            if (imageFileSidecarXmpLastWriteTime == null)
                                            {
                                                _logger.Trace($"Add XMP Sidecar for Adding for File {currentImageFileLibraryEntityRecordAbsoluteFilePath}");
                                                addedImageFiles.Add(currentImageFileLibraryEntityRecord);
                                            }
                                            else
                                            {
                                                DateTime imageFileSidecarXmpActualLastWriteTime = imageFileSidecarXmpFileData.LastWriteTimeUtc;
                                                // The record is re-added only when the sidecar on
                                                // disk is newer than the recorded time; an equal or
                                                // older time leaves the file out of the scan.
                                                if (imageFileSidecarXmpLastWriteTime != null && imageFileSidecarXmpActualLastWriteTime > imageFileSidecarXmpLastWriteTime)
                                                {
                                                    _logger.Trace($"Add XMP Sidecar {currentImageFileLibraryEntityRecordAbsoluteFilePath} as Recently Updated");
                                                    addedImageFiles.Add(currentImageFileLibraryEntityRecord);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // These counts are only logged; they drive nothing.
                    if (actualFilesInFolder.Count > 0)
                        _logger.Debug($"actualFilesInFolder.Count > 0: [{actualFilesInFolder.Count}]");
                    if (addedImageFiles.Any())
                        _logger.Debug($"addedImageFiles.Count > 0: [{addedImageFiles.Count}]");
                    if (removedImageFiles.Any())
                        _logger.Debug($"removedImageFiles.Count > 0: [{removedImageFiles.Count}]");
                    if (excludedFilesInFolder.Any())
                        _logger.Debug($"excludedFilesInFolder.Count > 0: [{excludedFilesInFolder.Count}]");

                    if (_logger.IsTraceEnabled)
                    {
                        _logger.Trace(
                            $"Counts: [{actualFilesInFolder.Count}], [{addedImageFiles.Count}], [{removedImageFiles.Count}], [{excludedFilesInFolder.Count}]"
                        );
                    }

                    // New files are what remains of actualFilesInFolder minus the excluded set;
                    // re-added records contribute their absolute paths, also minus the excluded
                    // set, and unchanged known files never reach this list.
                    var filesToProcess = new List<string>(actualFilesInFolder.Where(s => !excludedFilesInFolder.Contains(s)));
                    filesToProcess.AddRange(addedImageFiles.Select(s => EntityExtensions.GetAbsoluteFilePath(s, library)).Where(s => !excludedFilesInFolder.Contains(s)));

                    // Update the progress counter for the folder scan job
                    int newProcessedImageCount = _folderScanJobProgress.ProgressCounters.ProcessedImageCount + (filesInDirectory.Length - filesToProcess.Count);
                    // newProcessedImageCount counts every on-disk file that will not be processed
                    // as done straight away, e.g. 40 done before, 10 files on disk and 3 to
                    // process give 47; the processed files are added as they finish.
                    string taskMessage = string.Format(Strings.Task_FolderScanJob_ScanningFolder, adjustedPath);
                    TaskReportingService.ReportOngoingEvent(
                        _folderScanJobProgress.ProgressCounters.TaskId,
                        taskMessage,
                        _folderScanJobProgress.ProgressCounters.TotalApplicableFiles,
                        newProcessedImageCount,
                        Strings.Task_Category_Folder_Scan
                    );

                    // Do the scan. For each file, submit a free and detachable file modified/created operation

                    // Use a dictionary to store the image files we should face-detect and face-recognize
                    Dictionary<long, NordetiaImage> faceDetectionAndRecognitionImagesList = new Dictionary<long, NordetiaImage>();

                    // The dictionary declared just above holds images queued for detection in this
                    // folder, keyed by image ID, so an image reached through a second file is not
                    // queued again while its first request is pending.
                    foreach (var fileTarget in filesToProcess)
                    {
                        // Errors for a single file are logged and set _hasIssues while the loop
                        // moves on; a cancellation exception instead ends the whole folder by
                        // returning.
                        try
                        {
                            _logger.Trace("Current File: {0}", fileTarget);

                            // Throttle submissions to the face detection API
                            int processedFileCount = 0;
                            // Throttling: with four or more detection requests pending, the scan
                            // blocks until completed results arrive and processes them before
                            // submitting more.
                            int maxFilesToBeQueued = 8;
                            int noOfPendingRequests = _faceDetectionService.GetPendingJobCount();
                            if (noOfPendingRequests >= 4 || (noOfPendingRequests > 0 && processedFileCount >= maxFilesToBeQueued))
                            {
                                _logger.Debug("Throttle API processing");
                                processedFileCount = 0;
                                if (noOfPendingRequests > 0)
                                {
                                    // .Result blocks this thread; the inner loop polls every 200
                                    // ms with no time limit until at least one completed result is
                                    // returned.
                                    ImageFaceDetectionResult[] result = _faceDetectionService.GetCompletedJobs().Result;
                                    while (result.Length == 0)
                                    {
                                        System.Threading.Thread.Sleep(200);
                                        result = _faceDetectionService.GetCompletedJobs().Result;
                                    }
                                    _logger.Debug($"{result.Length} face detection items returned [cycle]");
                                    // ProcessSdkResult returns only the images it processed
                                    // without error, so failed results do not advance the counter.
                                    newProcessedImageCount += ProcessSdkResult(result, newProcessedImageCount, ct);

                                    // Remove the items from the detection list
                                    foreach (var item in result)
                                    {
                                        // Use the faceDetectionAndRecognitionImagesList to track pending detection/recognition
                                        if (item.State is ImageFileOperationResult completedOperationResult)
                                        {
                                            // Completed images leave the pending dictionary, so a
                                            // later file of the same image can be queued again.
                                            if (faceDetectionAndRecognitionImagesList.ContainsKey(completedOperationResult.NordetiaImage.Id))
                                                faceDetectionAndRecognitionImagesList.Remove(completedOperationResult.NordetiaImage.Id);
                                        }
                                    }
                                }
                            }

                            // A cancelled scan returns before touching the next file, which skips
                            // ConsolidateImports, the completed-folder mark and the event, so a
                            // resumed job redoes this folder.
                            if (ct.IsCancellationRequested)
                            {
                                _logger.Debug("Cancelling scan");
                                return;
                            }

                            // Flag file system changes to the library image file repositories according to the delta file paths
                            ImageFileManagerServiceOptions imageFileManagerServiceOptions = new ImageFileManagerServiceOptions();
                            // The per-file operation is told not to report a task of its own; this
                            // job reports progress under its own task ID.
                            imageFileManagerServiceOptions.ReportTask = false;
                            // FileModified creates or updates the records for the file and returns
                            // the affected image together with the kind of modification it made.
                            ImageFileOperationResult imageFileOperationResult = _imageFileManagerService.FileModified(library, fileTarget, imageFileManagerServiceOptions);

                            // Assume a NordetiaImage was found, did it require processing? Did we know about the state of the file before it was touched?
                            bool requiresProcessing = false;
                            // An image still pending detection is not tested for processing here,
                            // so requiresProcessing stays false for it at this point.
                            if (!faceDetectionAndRecognitionImagesList.ContainsKey(imageFileOperationResult.NordetiaImage.Id))
                            {
                                // The Version bump happens before RequiresProcessing is asked, so
                                // forced rescans evaluate the bumped version.
                                if (_forceRescanAll) // If we've forced rescan all, increment the version number
                                    imageFileOperationResult.NordetiaImage.Version += 1;
                                requiresProcessing = imageFileOperationResult.NordetiaImage.RequiresProcessing(); // and always force a reprocess.
                            }

                            // When the image was not found to need processing, a reported
                            // modification of any kind is taken as a hint: the Version is bumped
                            // and RequiresProcessing asked again.
                            if (!requiresProcessing)
                            {
                                // Optimisation. If we haven't found the image to require processing, use the modification type to hint at whether a reprocess will be worth it. Do manually what PostSubmitAction would normally do.
                                // Don't "if" the whole block; we still need requiresProcessing to define whether we try calling the API.
                                if (imageFileOperationResult.ModificationType != ImageFileModificationType.None)
                                {
                                    imageFileOperationResult.NordetiaImage.Version += 1;
                                    requiresProcessing = imageFileOperationResult.NordetiaImage.RequiresProcessing(); // According to the hint, add/update this image for processing.
                                }
                            }

                            // Queue the image for face detection if it requires processing
                            if (requiresProcessing)
                            {
                                // The image is recorded as pending before it is enqueued; the
                                // operation result handed to the detection service comes back on
                                // completed results as State, which ProcessSdkResult and the
                                // throttle loop cast back.
                                faceDetectionAndRecognitionImagesList.Add(imageFileOperationResult.NordetiaImage.Id, imageFileOperationResult.NordetiaImage); // Assume the activity definitely requires processing

                                ImageFile imageFile = imageFileOperationResult.ImageFile;
                                if (imageFile == null)
                                {
                                    imageFile = imageFileOperationResult.NordetiaImage.FindImageFileWithPath(library, fileTarget);
                                }

                                // Push an API request to the face recognition API
                                _faceDetectionService.EnqueueImageForDetection(imageFileOperationResult.NordetiaImage, imageFileOperationResult).Wait();
                            }
                            else
                            {
                                // Files that need no processing are counted as done at once and
                                // reported with their image name.
                                _logger.Debug($"Current File Doesn't Require Processing: Per-File Scan '{fileTarget}'");
                                processedFileCount++;
                                newProcessedImageCount++;
                                // Update the progress counter for the folder scan job
                                taskMessage = string.Format(Strings.Task_Report_ScanningFile, newProcessedImageCount, _folderScanJobProgress.ProgressCounters.TotalApplicableFiles, imageFileOperationResult.NordetiaImage.Name);
                                TaskReportingService.ReportOngoingEvent(
                                    _folderScanJobProgress.ProgressCounters.TaskId, 
                                    taskMessage, 
                                    _folderScanJobProgress.ProgressCounters.TotalApplicableFiles, 
                                    newProcessedImageCount,
                                    Strings.Task_Category_File_Scan
                                );
                            }
                        }
                        catch (Exception ex)
                        {
                            // Cancellation surfacing as an exception ends the folder like a
                            // cancellation check would, without setting _hasIssues.
                            if (ex.IsTaskCancelledException())
                            {
                                _logger.Info("Task Cancelled");
                                return;
                            }
                            _logger.Error(ex, "File error: {0}", fileTarget);
                            _hasIssues = true;
                        }
                    }

                    // Wait for queued and face detection and recognition jobs on the folders images to complete
                    _logger.Debug("Flush faceDetectionAndRecognitionResults");

                    // After all files are submitted the scan waits until the detection service has
                    // nothing pending, processing each batch as it arrives and checking
                    // cancellation after every batch.
                    while (_faceDetectionService.GetPendingJobCount() > 0)
                    {
                        _logger.Debug("Main loop getting completed job count: {0}", _faceDetectionService.GetPendingJobCount());
                        // The same blocking poll as the throttle: 200 ms sleeps until at least one
                        // result is available.
                        ImageFaceDetectionResult[] result = _faceDetectionService.GetCompletedJobs().Result;
                        while (result.Length == 0)
                        {
                            System.Threading.Thread.Sleep(200);
                            result = _faceDetectionService.GetCompletedJobs().Result;
                        }
                        newProcessedImageCount += ProcessSdkResult(result, newProcessedImageCount, ct);

                        if (ct.IsCancellationRequested)
                        {
                            _logger.Debug("Cancelling scan");
                            return;
                        }

                    }

                    _logger.Debug("Done - Loaded face detection and recognition results");

                    // Removed records are consolidated only after detection finishes; .Wait()
                    // blocks until every removal and cleanup is done.
                    ConsolidateImports(library, removedImageFiles).Wait();
                    // The processed count is saved before the folder ID is marked completed, so
                    // the next folder, or a resumed job, continues from this total.
                    _folderScanJobProgress.ProgressCounters.ProcessedImageCount = newProcessedImageCount;
                    // From here on a resumed job with this progress object skips the folder's file
                    // work.
                    _folderScanJobProgress.CompletedLibraryFolderIds.Add(folder.Id);
                    // Raised only for folders that completed their file work in this run, not for
                    // folders skipped as already completed.
                    FolderScanCompleted?.Invoke(this, new OnFolderScanCompletedEventArgs(LibraryId, folder.Id, newProcessedImageCount));
                }

                // Scan any sub-folders.
                if (!ct.IsCancellationRequested && _recursive)
                {
                    // Proxy and ExifTool temporary file cleanup and the recursion run only for
                    // recursive, uncancelled scans, and also for folders whose file work was
                    // skipped as already completed.
                    try
                    {
                        // Clean-up proxy images
                        CleanupOrphanedProxyImages(adjustedPath);

                        // Clean up exif tool tempfiles
                        FixExifToolTemporaryFiles(adjustedPath);

                        // Sub-folders come from the folder entity's Folders, not from the disk,
                        // and entries flagged Removed are skipped.
                        foreach (var subFolder in folder.Folders.Where(s => !s.Removed))
                        {
                            if (ct.IsCancellationRequested)
                                return;

                            // Each sub-folder is tested against the parent's rule set here;
                            // excluded ones are not merely skipped but have all their image
                            // records removed, including those of their own sub-folders.
                            if (subFolder.IsIncluded && scanRules.TestFolderName(subFolder.Name))
                            {
                                ScanFolder(subFolder, ct);
                            } else
                            {
                                _logger.Info($"Check directory excluded by scan rules: {subFolder.Path}. Removing...");
                                FolderRemoved(library, subFolder.Path, true).Wait();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here, including one in cleanup, stops the remaining
                        // sub-folders of this folder but not the parent's loop.
                        _logger.Error(ex, "Error receiving directories for folder: {0}", adjustedPath);
                        _hasIssues = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors anywhere else in this folder end its scan and, through _hasIssues, are
                // reported in the completion message.
                _logger.Error(ex, "Error scanning folder");
                _hasIssues = true;
            }
        }
        
        /// <summary>
        /// Removes the image records of a folder (and, when includeSubFolders is set, everything
        /// below it) inside one writable database scope, saving before the scope closes and only
        /// then publishing the tracked changes.
        /// </summary>
        private async Task FolderRemoved(Library library, string folderPath, bool includeSubFolders)
        {
            _logger.Trace($"Removing folder {folderPath} from the library");

            // The change tracker collects the entity changes made during consolidation so they can
            // be published once, after the save.
            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            using (IDbContextScope dbContextScope = _dbContextScopeFactory.Create())
            {
                string libraryRelativePath = IOUtilities.MakeRelativePath(folderPath, library.Path);
                // includeSubFolders is passed straight to the query, so true also loads records
                // from every folder below this one.
                List<ImageFile> imageFiles = await _imageService.GetNordetiaImageFilesInFolder(library.Id, libraryRelativePath, includeSubFolders).ToListAsync();

                // Do the actual consolidation:
                if (imageFiles.Any())
                {
                    // Uses the overload that re-loads each image and passes the change tracker on
                    // to the cleanup.
                    await ConsolidateImports(library, imageFiles, entityChangeTracker);
                }

                // Saved even when no records were found, which commits an empty scope.
                await dbContextScope.SaveChangesAsync();
            }

            // Publish the changes to the data provider
            await entityChangeTracker.PublishChangesToDataProvider();

            // Reached only when the save and the publish both succeed; errors propagate to the
            // caller.
            _logger.Trace("Folder removal completed");
        }

        /// <summary>
        /// Deletes proxy JPEGs in this folder whose source file, worked out from the proxy's name,
        /// no longer exists alongside them; deletion goes through the recycle bin.
        /// </summary>
        private void CleanupOrphanedProxyImages(string path)
        {
            _logger.Trace("CleanupOrphanedProxyImages() path = {0}", path);

            FileData[] proxyImageFiles = _directoryService.EnumerateFiles(path).FilterForProxyJpegFiles().ToArray();

            // Delete proxy images that can't find a root image
            foreach (var file in proxyImageFiles)
            {
                _logger.Trace("file.path = {0}", file.Path);

                // The source file name is combined with the folder being cleaned, so only a source
                // in the same folder keeps a proxy alive.
                string rootFilePath = System.IO.Path.Combine(path, _imageFileUtilities.GetSourceFileNameFromProxy(file.Path));

                if (!File.Exists(rootFilePath))
                {
                    _logger.Info("Deleting file: {0}", file.Path);
                    IOUtilities.DeleteFile(file.Path, DeletionMethod.RecycleBin);
                }
                else
                {
                    _logger.Trace("rootFilePath = {0}", rootFilePath);
                }
            }
        }

        /// <summary>
        /// Deletes ExifTool work files that are more than 10 seconds and less than 30 days old,
        /// e.g. a file 5 seconds old or 40 days old is kept and one 2 hours old is deleted.
        /// </summary>
        private void FixExifToolTemporaryFiles(string path)
        {
            _logger.Trace("FixExifToolTemporaryFiles() path = {0}", path);

            FileData[] exifToolFiles = _directoryService.EnumerateFiles(path).FilterForExifToolFiles().ToArray();

            // Delete aged ExifTool work files
            foreach (var file in exifToolFiles)
            {
                _logger.Trace("file.path = {0}", file.Path);

                // Both times are local, since DateTime.Now is compared with the file's
                // LastWriteTime rather than the UTC values.
                TimeSpan timeSinceLastRun = DateTime.Now.Subtract(file.LastWriteTime);
                if (timeSinceLastRun.TotalSeconds > 10 && timeSinceLastRun.TotalDays < 30)
                {
                    _logger.Info("Deleting file: {0}", file.Path);
                    IOUtilities.DeleteFile(file.Path, DeletionMethod.RecycleBin);
                }
            }
        }
        
        /// <summary>
        /// Used by ScanFolder: each record is reported as removed to the file manager, and any
        /// image whose status becomes Removed is cleaned up by the file processor; a cancellation
        /// exception stops the remaining records.
        /// </summary>
        private async Task ConsolidateImports(Library library, List<ImageFile> removedImageFiles)
        {
            _logger.Trace("removedImageFiles.Count = {0}", removedImageFiles.Count);

            foreach (var removedImageFile in removedImageFiles)
            {
                // Stored paths are library-relative, so they are joined to library.Path before
                // removal.
                string absoluteFilePath = System.IO.Path.Combine(library.Path, removedImageFile.Path);

                _logger.Info("Substituting folder scan for targeted file removal scan: Id {imageId}, Path {absoluteFilePath}", removedImageFile.Id, absoluteFilePath);
                ImageFileOperationResult result = _imageFileManagerService.FileRemoved(library, absoluteFilePath);
                // The null-conditional only covers a null result; a result with a null
                // NordetiaImage still throws here.
                if (result?.NordetiaImage.Status == NordetiaImageStatus.Removed)
                {
                    // Clean up the entire job queue if a remote device was suddenly unavailable
                    try
                    {
                        // Each cleanup is awaited in turn, so removals run one at a time in list
                        // order.
                        await _fileProcessor.CleanupNordetiaImageOnRemoval(result.NordetiaImage);
                    }
                    catch (Exception ex)
                    {
                        if (ex.IsTaskCancelledException())
                        {
                            _logger.Info("Task Cancelled");
                            // Cancellation breaks out of the loop, leaving later records
                            // unconsolidated; other errors are logged and the next record is
                            // handled.
                            break;
                        }
                        else
                        {
                            _logger.Error(ex, "Exception on CleanupNordetiaImageOnRemoval() Image: Name: {name}", result.NordetiaImage.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used by FolderRemoved inside its writable scope: the same removal as the other overload,
        /// but the image is deep-loaded again by ID before cleanup and the change tracker is passed
        /// along so the caller can publish the changes after saving.
        /// </summary>
        private async Task ConsolidateImports(Library library, List<ImageFile> removedImageFiles, IEntityChangeTracker entityChangeTracker)
        {
            foreach (var removedImageFile in removedImageFiles)
            {
                string absoluteFilePath = System.IO.Path.Combine(library.Path, removedImageFile.Path);

                _logger.Info("Substituting folder scan for targeted file removal scan: Id {imageId}, Path {absoluteFilePath}", removedImageFile.Id, absoluteFilePath);
                ImageFileOperationResult result = _imageFileManagerService.FileRemoved(library, absoluteFilePath);
                // Unlike the other overload there is no null-conditional, so a null result throws
                // out of the loop and out of FolderRemoved.
                if (result.NordetiaImage.Status == NordetiaImageStatus.Removed)
                {
                    // Clean up the entire job queue if a remote device was suddenly unavailable
                    try
                    {
                        // Cleanup receives the freshly deep-loaded image rather than the one
                        // returned by FileRemoved.
                        var databaseContextImage = await _imageService.GetNordetiaImageDeepLoad(result.NordetiaImage.Id);
                        await _fileProcessor.CleanupNordetiaImageOnRemoval(databaseContextImage, entityChangeTracker);
                    }
                    catch (Exception ex)
                    {
                        if (ex.IsTaskCancelledException())
                        {
                            _logger.Info("Task Cancelled");
                            // As in the other overload, cancellation stops the remaining records
                            // and other errors only log.
                            break;
                        }
                        else
                        {
                            _logger.Error(ex, "Exception on CleanupNordetiaImageOnRemoval() Image: Name: {name}", result.NordetiaImage.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes one batch of detection results in order, reporting progress for each and
        /// returning how many were processed without error; e.g. with 20 already processed and 3
        /// results, progress shows 21, 22 and 23, and one failure makes it return 2.
        /// </summary>
        private int ProcessSdkResult(ImageFaceDetectionResult[] sdkResult, int processedImageCount, CancellationToken cancellationToken)
        {
            int localProcessedImageCount = 0;

            for (int i = 0; i < sdkResult.Length; i++)
            {
                var resultElement = sdkResult[i];
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.Info("Cancelling..");
                        break;
                    }

                    // The displayed position uses the result's index, so it advances even for
                    // results that later fail.
                    _logger.Debug("Processing {0}, {1}. Processed {2}/{3}", resultElement.NordetiaImage.Id, resultElement.NordetiaImage.Name, processedImageCount + (i + 1), _folderScanJobProgress.ProgressCounters.TotalApplicableFiles);
                    string taskMessage = string.Format(Strings.Task_Report_ScanningFile, (processedImageCount + (i + 1)), _folderScanJobProgress.ProgressCounters.TotalApplicableFiles, resultElement.NordetiaImage.Name);

                    TaskReportingService.ReportOngoingEvent(
                        _folderScanJobProgress.ProgressCounters.TaskId, 
                        taskMessage, 
                        _folderScanJobProgress.ProgressCounters.TotalApplicableFiles, 
                        processedImageCount + (i + 1),
                        Strings.Task_Category_File_Scan
                    );

                    try
                    {
                        // .Wait() blocks until the image has been fully processed, with the face
                        // scan mode, submit flag and force-rescan flag of this job.
                        _fileProcessor.ProcessNordetiaImage(resultElement.State as ImageFileOperationResult, resultElement, _submitSdkFaces, _faceScanMode, _forceRescanAll).Wait();
                        // Only successful results are counted, which is what callers add to their
                        // running processed count.
                        localProcessedImageCount++;
                    }
                    catch (Exception ex)
                    {
                        if (ex.IsTaskCancelledException())
                        {
                            _logger.Info("Task Cancelled");
                            // Cancellation stops the batch, leaving the remaining results
                            // unprocessed.
                            break;
                        }
                        else
                        {
                            _logger.Error(ex, "Exception on CleanupNordetiaImageOnRemoval() Image: Name: {name}", resultElement.NordetiaImage.Name);
                        }
                    }

                    // Throttle back as GPU-accelerated face detection is putting a heavy load on Windows.
                    Repository.Models.Settings appSettings = _settingsService.GetSettings();
                    // The pause is applied after every result, including failed ones, and the
                    // settings are read again each time, so a changed sleep time takes effect
                    // mid-batch.
                    Thread.Sleep(_settingsService.GetCpuSleepTime(appSettings));
                }
                catch (Exception ex)
                {
                    // Errors caught here only log; unlike per-file errors in ScanFolder they do
                    // not set _hasIssues.
                    _logger.Error(ex, "Exception ProcessSdkResult(). Image: {name}", resultElement.NordetiaImage.Name);
                }
            }

            return localProcessedImageCount;
        }
        /// <summary>
        /// Recursively counts supported files in a folder and its included sub-folders for the
        /// progress total, using the same licence check as ScanFolder but not the file-name or
        /// file-type rules.
        /// </summary>
        private int CountTotalApplicableFiles(Nordetia.Repository.Models.LibraryFolder folder, CancellationToken ct)
        {
            // Per-Library-Folder on Scan, scanRules should be current
            ScanRuleSet scanRules = _folderService.GetScanRules(folder);

            // A folder that is not included or fails its own folder-name rule contributes 0 and is
            // not descended into.
            int applicableFilesCount = 0;

            if (folder.IsIncluded && scanRules.TestFolderName(folder.Name))
            {
                var adjustedPath = Nordetia.Core.Utility.PathAdapter.GetAdjustedPath(folder.Path);

                try
                {
                    try
                    {
                        if (licenseManagerService.IsFeatureSupported(SupportedFeature.ScanRAWFiles))
                        {
                            // The count matches ScanFolder's enumeration: all supported types with
                            // the RAW licence feature, otherwise the list without RAW.
                            applicableFilesCount += _directoryService.EnumerateFiles(adjustedPath).FilterForSupportedFileTypes().Count<FileData>();
                        }
                        else
                        {
                            applicableFilesCount += _directoryService.EnumerateFiles(adjustedPath).FilterForSupportedFileTypesWithoutRaw().Count<FileData>();
                        }
                    }
                    catch (ArgumentOutOfRangeException) // Check for paths too long for Windows
                    {
                        // A path too long to enumerate skips only this folder's own files; its
                        // sub-folders are still counted below.
                        _logger.Error("The folder path is too long [{0}]. Skipping threshold counting on this folder", adjustedPath);
                    }

                    foreach (var subFolder in folder.Folders.Where(s => !s.Removed))
                    {
                        // On cancellation the partial count gathered so far is returned, which
                        // becomes the progress total.
                        if (ct.IsCancellationRequested)
                            return applicableFilesCount;

                        // Sub-folders are tested here with the parent's rules and again inside the
                        // recursive call with their own.
                        if (subFolder.IsIncluded && scanRules.TestFolderName(subFolder.Name))
                        {
                            applicableFilesCount += CountTotalApplicableFiles(subFolder, ct);
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Just scan where we can
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"An error occurred counting files in this folder [{adjustedPath}]");
                }
            }

            // Access errors silently keep the count gathered before them, and other errors are
            // logged with the same effect.
            return applicableFilesCount;
        }
    }
}
