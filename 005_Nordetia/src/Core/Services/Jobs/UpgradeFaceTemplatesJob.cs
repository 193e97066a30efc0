/*
 * Runs a one-time rebuild of face templates across every library. It locks the application and
 * checks a stored upgrade setting keyed by the job name. On a fresh start, with no saved progress,
 * it deletes data files, restarts the SDK and services, clears face external ids and suggestions,
 * and removes unidentified people before rescanning. Each library is then rescanned with a
 * FolderScanJob, and ScanFolderCompleted writes per-folder progress into the scheduled job's JSON
 * so a restarted run resumes. Afterwards it resubmits faces to face recognition, waits on
 * _stateArgs for the change processor to go Idle or Error, and records "Completed".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using Zejji.Entity;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public partial class UpgradeFaceTemplatesJob : PersistentJob<List<UpgradeFaceTemplatesJobData>>, IJob
    {
        private readonly IDbContextScopeFactory _dbContextScopeFactory;
        private readonly IUpgradeSettingsService _upgradeSettingsService;
        private readonly IPlatformServices _platformServices;
        private readonly IApplicationManagerService _applicationManagerService;
        private readonly ISettingsService _settingsService;
        private readonly IFaceLocateSdkManager _faceLocateSdkManager;
        private readonly IUserNotificationService _userNotificationService;
        private ILibraryService _libraryService;
        private IFaceService _faceService;
        private IPeopleService _peopleService;
        private IFaceTemplateService _faceTemplateService;
        private IFaceRecognitionService _faceRecognitionService;
        private INordetiaDataProviderService _nordetiaDataProviderService;
        private IArApiConfigService _arApiConfigService;
        private IEntityChangeTracker _entityChangeTracker;
        private ISuggestionService _suggestionService;
        private IScheduledJobService _scheduledJobService;
        private IDialogService _dialogService;
        /// <summary>
        /// Holds the latest state reported through OnChangeProcessorStateChanged. It stays null
        /// until the first event arrives, and the final polling loop keeps waiting while it is
        /// null.
        /// </summary>
        private FaceRecognitionChangeProcessorStateArgs _stateArgs;

        /// <summary>
        /// The same priority is passed to every FolderScanJob this job creates.
        /// </summary>
        public override JobPriority Priority => JobPriority.VeryHigh;

        /// <summary>
        /// Runs in four phases: an optional reset, a per-library rescan, resubmission of faces and
        /// people to face recognition, and a wait for the change processor to finish. Cancellation
        /// skips the later phases, and the finally block always undoes the lock, the sleep
        /// prevention and the task report.
        /// </summary>
        public async override Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
        {
            logger.Debug($"Starting {TypeName}");
            // The lock is released in the finally block, and also earlier on the completion path
            // so the user regains the application before the result dialogs appear.
            _applicationManagerService.LockApplication($"{TypeName} has started running");
            // Runs before the upgrade check, so the 9.5 suggestion threshold is written even on
            // runs that return early.
            await IgnoreUserAssigned();

            // Reported as completed in the finally block, whatever the outcome.
            var taskId = TaskReportingService.GetTaskId();
            try
            {
                // The job name is the key of the upgrade setting that UpdateUpgradeSettingValue
                // later sets to "Completed".
                var isUpgradeNeeded = await IsUpgradeNeeded(job.Name);
                if (isUpgradeNeeded)
                {
                    // Paired with RestoreSleep in the finally block.
                    _platformServices.PreventSleep();

                    // Holds bare file names, because each data file is compared through
                    // Path.GetFileName below.
                    var validFiles = new List<string>
                    {
                        SettingsService.FaceNetTemplateGenExe,
                        SettingsService.OpenFaceTemplateGenExe,                            
                        SettingsService.LibfaceDetectExe,
                        Nordetia.Repository.DbContextFactory.NORDETIA_DB_NAME,
                        Nordetia.Repository.DbContextFactory.NORDETIA_THUMBS_DB_NAME
                    };

                    // Empty JobData means no folder progress was ever saved, so the destructive
                    // reset runs. Once ScanFolderCompleted has stored progress, a restarted run
                    // skips the reset and resumes the scans.
                    if (JobData.Any() == false)
                    {
                        // SDK services are stopped before their data files are deleted, and are
                        // started again only after the deletion loop.
                        await Task.Run(() =>
                        {
                            logger.Trace("UpgradeFaceTemplatesJob: Shutting down SDK Services");
                            _faceLocateSdkManager.ShutdownServices();
                        });

                        // Every data file is deleted except the executables and the two databases
                        // named in validFiles. The match is on the file name alone, so a listed
                        // file is kept wherever it sits in the list.
                        _platformServices.GetDataFilesList().ForEach(file =>
                        {
                            var fileName = Path.GetFileName(file);
                            if (validFiles.Contains(fileName) == false)
                            {
                                // A failed delete is not logged and does not stop the loop; the
                                // remaining files are still processed.
                                var deleted = IOUtilities.DeleteFile(file, 1);
                                if (deleted)
                                {
                                    logger.Debug($"{fileName} deleted successfully");
                                }
                            }
                            else logger.Debug($"{fileName} will not be deleted");

                        });

                        logger.Trace("UpgradeFaceTemplatesJob: Starting SDK Services");
                        // The SDK processes start again only after the deletion loop has finished.
                        await _applicationManagerService.StartupSdkProcesses();
                        await _applicationManagerService.StartMonitoringSdkProcesses();

                        // Make sure config is updates
                        logger.Trace("UpgradeFaceTemplatesJob: Generating Configuration");
                        await _arApiConfigService.GenerateConfiguration();

                        // Make sure required services are running
                        await _applicationManagerService.StartupRequiredServices();

                        // delete all tracking info and make fresh
                        await ResetFaceExternalIds();
                        // Runs after ResetFaceExternalIds so that both sets of tracked changes are
                        // queued before the single publish that follows.
                        await UnlinkPersons();
                        // Publishes the modified faces, deleted people, orphaned person ids and
                        // deleted suggestions recorded by the two methods above. The data provider
                        // is then reset and initialised from scratch.
                        await _entityChangeTracker.PublishChangesToDataProvider();
                        _nordetiaDataProviderService.Reset();
                        await _nordetiaDataProviderService.Initialize();

                    }
                    else
                    {
                        logger.Info("Job has been restarted");
                    }

                    // Libraries are scanned one after another, in the order this call returns
                    // them.
                    var libraryList = _libraryService.GetLibraries();
                    logger.Trace($"Found {libraryList.Count} libraries");

                    foreach (var library in libraryList)
                    {
                        // Cancellation is checked only between libraries; a scan already in
                        // progress receives the token itself.
                        if (token.IsCancellationRequested)
                        {
                            logger.Info("Shutting down UpgradeFaceTemplatesJob job");
                            break;
                        }

                        var forceRescanAll = true;
                        var submitSdkFaces = false;

                        var libraryId = library.Id;
                        var libraryPath = library.Path;
                        FolderScanJobProgress prevProgress = null;

                        // If this job already ran before for this library
                        // then restart the job
                        var jobData = JobData.FirstOrDefault(data => data.LibraryId == libraryId);
                        // Rebuilds the saved progress for this library. For example, an entry with
                        // ProcessedImageFileCount 120 and CompletedFolderIds {3, 7} yields a
                        // progress object with count 120 and folders 3 and 7.
                        if (jobData != null)
                        {
                            prevProgress = new FolderScanJobProgress();
                            prevProgress.ProgressCounters.ProcessedImageCount = jobData.ProcessedImageFileCount;

                            foreach (var folderId in jobData.CompletedFolderIds)
                            {
                                prevProgress.CompletedLibraryFolderIds.Add(folderId);
                            }
                        }

                        // prevProgress stays null when the library has no saved entry, so that
                        // scan starts from nothing.
                        var folderScanJob = new FolderScanJob(libraryId, libraryPath, forceRescanAll, Priority, submitSdkFaces, prevProgress);
                        try
                        {
                            // The handler is attached for this scan only and removed in the
                            // finally block, so handlers do not pile up across libraries.
                            folderScanJob.FolderScanCompleted += ScanFolderCompleted;
                            logger.Trace(TypeName  + " Scanning for new Files: " + libraryPath);
                            await folderScanJob.Execute(token);
                        }
                        catch (Exception ex)
                        {
                            // A failing library is logged and skipped; the loop goes on with the
                            // next library.
                            logger.Error(ex, $"{TypeName}.Execute has thrown an exception while scanning Library#{libraryId}, Library Path: {libraryPath}");
                        }
                        finally
                        {
                            folderScanJob.FolderScanCompleted -= ScanFolderCompleted;
                        }
                    }

                    logger.Debug($"Completed {TypeName} FolderScanJob execute method");

                    // A cancelled run skips resubmission and never records "Completed", so the
                    // upgrade stays pending.
                    if (token.IsCancellationRequested == false)
                    {
                        logger.Debug("Finding Faces to Rebuild");
                        // IgnoreUserAssigned wrote 9.5 to this setting at the start of the run.
                        var minimumSuggestionQualityScore = _settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
                        var minimumSubmitQualityScore = _settingsService.GetSettings().MinimumSubmitFaceQualityScore;

                        using (var dbContextScope = _dbContextScopeFactory.CreateReadOnly())
                        {
                            // Selects the distinct external ids of undeleted faces that either
                            // have no person or belong to a NotIdentified person, and that meet
                            // the submit quality score. After a reset, these ids can only come
                            // from the rescan, because every earlier id was cleared.
                            var externalIds = _faceService.GetQueryable()
                                .Include(f => f.Person)
                                .Where(f => (f.PersonId == null || f.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                                            && f.Quality >= minimumSubmitQualityScore
                                            && f.ExternalId != null
                                            && !f.Deleted)
                                .Select(f => f.ExternalId)
                                .Distinct();

                            // Ordering by id keeps the Skip/Take pages stable. For example, 120
                            // ids give pages 0, 1 and 2 of 50, 50 and 20 items; page 3 is empty
                            // and ends the loop. Each batch is followed by a 500 ms pause.
                            var page = 0;
                            while (true)
                            {
                                var batch = await externalIds.OrderBy(x => x).Skip(page * 50).Take(50).ToArrayAsync();
                                if (!batch.Any())
                                    break;

                                logger.Debug($"Adding {batch.Length} faces to face recognition");
                                await _faceRecognitionService.AddFaces(batch);
                                await Task.Delay(500);
                                page++;
                            }
                        }

                        logger.Debug($"Finding Person Faces for {TypeName}");

                        IList<Face> faceList = new List<Face>();
                        IList<Person> personList = new List<Person>();
                        using (var dbContextScope = _dbContextScopeFactory.CreateReadOnly())
                        {
                            // Identified people are loaded into a list in their own read-only
                            // scope, and each person's faces are then queried in a separate scope.
                            personList = await _peopleService.GetQueryable().Where(p => p.IdentificationStatus == PersonIdentificationStatus.Identified).ToListAsync();
                            logger.Debug($"{personList.Count} People Found");
                        }

                        var personCount = 0;
                        foreach (var person in personList)
                        {
                            using (var dbContextScope = _dbContextScopeFactory.CreateReadOnly())
                            {
                                // Takes faces of this person that have an external id, meet the
                                // suggestion score and are not deleted, with the latest image year
                                // first.
                                faceList = await _faceService.GetQueryable()
                                    .Include(p => p.NordetiaImage)
                                    .Where(p => p.PersonId == person.Id
                                                && p.ExternalId != null
                                                && p.Quality >= minimumSuggestionQualityScore
                                                && !p.Deleted)
                                    .OrderByDescending(f => f.NordetiaImage.ImageDate.Value.Year)
                                    .ToListAsync();
                            }

                            // A skipped person does not advance personCount, so the reported
                            // progress can end below personList.Count.
                            if (!faceList.Any())
                                continue;

                            logger.Debug($"{faceList.Count} Faces Found");
                            logger.Debug($"updating people=[{person?.Name}]");

                            var personTaskId = TaskReportingService.GetTaskId();
                            try
                            {
                                // Each person gets a writable scope. If the template call throws,
                                // SaveChangesAsync is never reached for that person, the error is
                                // logged, and the loop moves on to the next person.
                                using (var dbContextScope = _dbContextScopeFactory.Create())
                                {
                                    try
                                    {
                                        //reportProgress
                                        TaskReportingService.ReportOngoingEvent(personTaskId,
                                            string.Format(Strings.Task_Report_FacesToUpgradeTemplate, person.Name),
                                            personList.Count, ++personCount, Strings.Task_Category_System_Upgrade);

                                        // Sends every selected face of the person in one call,
                                        // along with the person's name.
                                        await _faceTemplateService.SetSubjectForUpgradeFaceTemplate(
                                            faceList.ToArray(), person.Name);

                                        await dbContextScope.SaveChangesAsync();
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex,
                                            $"unable to {TypeName} for face set");
                                    }
                                }
                            }
                            finally
                            {
                                // Closes the per-person report even when that person failed.
                                TaskReportingService.TaskCompleted(personTaskId);
                            }
                        }
                        // The handler is attached before monitoring starts, so the first state
                        // event is captured into _stateArgs.
                        _faceRecognitionService.ChangeProcessorStateChanged += OnChangeProcessorStateChanged;
                        
                        // Starts monitoring with an empty id array.
                        _faceRecognitionService.MonitorForFaceIdChanges(new string[] { });
                        
                        // The short delay gives the change processor time to raise its first state
                        // event before polling begins. The poll waits, once a second, until the
                        // state is Idle or Error; while _stateArgs is null it keeps waiting. A
                        // cancellation ends the wait by throwing, so the run fails without marking
                        // the upgrade done and the job runs again with its saved progress.
                        await Task.Delay(500);
                        // Polling runs on a pool thread. Because the loop condition is true while
                        // _stateArgs is null, the loop can exit only at Idle or Error, or by
                        // throwing on cancellation.
                        await Task.Run(async () =>
                        {
                            while (_stateArgs?.State != FaceRecognitionChangeProcessorState.Idle && _stateArgs?.State != FaceRecognitionChangeProcessorState.Error)
                            {
                                await Task.Delay(1000, token);
                            }
                        });
                        
                        // At this point the state is Idle or Error, so "Completed" is stored only
                        // after an Idle finish.
                        if (_stateArgs?.State != FaceRecognitionChangeProcessorState.Error)
                            await UpdateUpgradeSettingValue(job.Name);
                        
                        // The completion notification is shown for both outcomes; only the dialog
                        // below differs.
                        _applicationManagerService.UnlockApplication();
                        _userNotificationService.ShowNotification(Strings.Task_Report_RebuildTemplates_Completed_Title, Strings.Task_Report_RebuildTemplates_Completed_Description);

                        // On Error, the processor's message is shown in an alert; otherwise a
                        // success dialog appears.
                        if(_stateArgs?.State == FaceRecognitionChangeProcessorState.Error)
                            _dialogService.DispatchAlertDialog(
                                string.Format(Strings.Task_Report_RegenerateClustersError, _stateArgs.ErrorMessage), 
                                Strings.Task_Report_RebuildTemplates_Completed_Title);
                        else
                            _dialogService.DispatchSuccessDialog(Strings.Task_Report_RebuildTemplates_Completed, Strings.Task_Report_RebuildTemplates_Completed_Title);
                    }
                    else
                    {
                        logger.Info("Shutting down UpgradeFaceTemplatesJob job");
                    }
                }
                else
                {
                    // The finally block still runs, even though no upgrade work was done.
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unhandled Exception in UpgradeFaceTemplatesJob Execute monitor thread");
                // The exception is rethrown after logging, so the caller sees the failure once the
                // finally block has run.
                throw;
            }
            finally
            {
                logger.Debug("Finally..");
                _platformServices.RestoreSleep();
                _applicationManagerService.UnlockApplication();
                TaskReportingService.TaskCompleted(taskId);
            }
            // Reached only when the run neither threw nor returned early.
            logger.Debug($"Completed {TypeName}'s Execute method");
        }

        /// <summary>
        /// Clears the external id on every face that has one and deletes every suggestion,
        /// recording each deletion with the change tracker. All of these changes are saved together
        /// by the single SaveChangesAsync at the end of the scope.
        /// </summary>
        private async Task ResetFaceExternalIds()
        {
            using (var dbContextScope = _dbContextScopeFactory.Create())
            {
                await _faceService.GetQueryable()
                    .Where(f => f.ExternalId != null)
                    .ForEachAsync(f =>
                    {
                        f.ExternalId = null;
                        _faceService.Update(f);
                    });

                await _suggestionService.GetQueryable().ForEachAsync(suggestion =>
                {
                    _suggestionService.DeleteAsync(suggestion);
                    _entityChangeTracker.DeleteSuggestion(suggestion);
                });

                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Returns the current time whatever the outcome of the last attempt. Whether work is
        /// actually done is decided by IsUpgradeNeeded.
        /// </summary>
        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            return DateTime.Now;
        }

        /// <summary>
        /// After the base bookkeeping, removes this job's own scheduled-job record in a writable
        /// scope, blocking on the delete. SaveChanges runs even when no record is found.
        /// </summary>
        protected override void MarkJobCompletedSuccessfully(DateTime completionTime, DateTime? nextScheduledExecuteTime)
        {
            base.MarkJobCompletedSuccessfully(completionTime, nextScheduledExecuteTime);
            
            using (var dbContextScope = _dbContextScopeFactory.Create())
            {
                var result = _scheduledJobService.Find(ScheduledJobId);
                if (result != null)
                {
                    _scheduledJobService.DeleteAsync(result).Wait();
                }
	            
                dbContextScope.SaveChanges();
            }
        }


        /// <summary>
        /// For every NotIdentified person, detaches each of their faces and marks the face as
        /// modified, then deletes the person and records both the deletion and the orphaned id.
        /// Everything is committed by one save at the end.
        /// </summary>
        private async Task UnlinkPersons()
        {
            using (var dbContextScope = _dbContextScopeFactory.Create())
            {
                IList<Person> personList = await _peopleService.GetQueryable().Where(p => p.IdentificationStatus == PersonIdentificationStatus.NotIdentified).ToListAsync();

                foreach (var person in personList)
                {
                    ICollection<Face> faces = await _faceService.GetFacesByPerson(person.Id);
                    foreach (var face in faces)
                    {
                        face.PersonId = null;
                        _faceService.Update(face);
                        _entityChangeTracker.AddModifiedFace(face);
                    }

                    _peopleService.Delete(person);
                    _entityChangeTracker.DeletePerson(person);
                    _entityChangeTracker.AddOrphanedPersonId(person.Id);
                }

                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// With no stored setting the method returns true. Otherwise the upgrade is needed until
        /// the stored value is "Completed", which this job writes when it finishes.
        /// </summary>
        private async Task<bool> IsUpgradeNeeded(string upgradeService)
        {
            using (var dbContextScope = _dbContextScopeFactory.CreateReadOnly())
            {
                var setting = await _upgradeSettingsService.FindAsync(upgradeService);
                if (setting != null)
                {
                    return setting.Value != "Completed";
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the setting with the current build number when it is absent. When it already
        /// exists, only Value changes and the stored BuildNumber is kept.
        /// </summary>
        private async Task UpdateUpgradeSettingValue(string upgradeService)
        {
            using (var dbContextScope = _dbContextScopeFactory.Create())
            {
                var setting = await _upgradeSettingsService.FindAsync(upgradeService);
                if (setting == null)
                {
                    setting = new UpgradeSetting
                    {
                        Key = upgradeService,
                        Value = "Completed",
                        BuildNumber = _platformServices.GetApplicationBuildNumber()
                    };

                    _upgradeSettingsService.Add(setting);
                }
                else
                {
                    setting.Value = "Completed";
                    _upgradeSettingsService.Update(setting);
                }

                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Overwrites MinimumSuggestionFaceQualityScore with 9.5 and saves the settings; the
        /// earlier value is not kept.
        /// </summary>
        private async Task IgnoreUserAssigned()
        {
            var settings = _settingsService.GetSettings();
            settings.MinimumSuggestionFaceQualityScore = 9.5f;
            await _settingsService.UpdateSettings(settings);
        }
        
        /// <summary>
        /// Persists scan progress after each folder by reading the scheduled job's JSON from the
        /// database, updating it and writing it back. The in-memory JobData is not touched, so it
        /// keeps the state loaded at the start of the run.
        /// </summary>
        private void ScanFolderCompleted(object sender, OnFolderScanCompletedEventArgs e)
        {
            // ForceCreateNew gives this save its own scope, so the progress is committed
            // independently of any scope the scan is using.
            using (var dbContextScope = _dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                var scheduledJob = _scheduledJobService.Find(ScheduledJobId);
                var jobData = JsonConvert.DeserializeObject<List<UpgradeFaceTemplatesJobData>>(scheduledJob.JobData);
                // A library seen for the first time gets a new entry with an empty folder set.
                var jobDataInstance = jobData.FirstOrDefault(data => data.LibraryId == e.LibraryId);

                if (jobDataInstance == null)
                {
                    jobDataInstance = new UpgradeFaceTemplatesJobData
                    {
                        LibraryId = e.LibraryId,
                        CompletedFolderIds = new HashSet<int>()
                    };
                    jobData.Add(jobDataInstance);
                }

                // A folder that was already recorded changes nothing. For example, an entry {count
                // 40, folders {5}} receiving folder 9 with count 65 becomes {count 65, folders {5,
                // 9}}; the count is overwritten, not added to.
                if (jobDataInstance.CompletedFolderIds.Contains(e.FolderId) == false)
                {
                    jobDataInstance.ProcessedImageFileCount = e.ProcessedImageFileCount;
                    jobDataInstance.CompletedFolderIds.Add(e.FolderId);
                }

                // The list is serialized and saved even when nothing changed.
                scheduledJob.JobData = JsonConvert.SerializeObject(jobData);
                _scheduledJobService.Update(scheduledJob);
                dbContextScope.SaveChanges();
            }
        }
        
        /// <summary>
        /// Keeps only the most recent state; the polling loop in ExecuteRecurringJob reads it.
        /// </summary>
        private void OnChangeProcessorStateChanged(object _, FaceRecognitionChangeProcessorStateArgs args) => _stateArgs = args;
    }


}
