/*
 * Bridges an external face recognition API and the local database. Command methods pass face ids
 * and subjects straight to IFaceRecognitionApi. A nested ChangeMonitor, started by Initialize,
 * runs a background loop that sleeps until MonitorForFaceIdChanges or MonitorForSuspectChanges
 * signals it, then awaits WaitForChanges on the API. Returned faces are de-duplicated against a
 * set shared under a lock and handed to FacesReceived, which maps each face's suspect, cluster or
 * subject onto Person, Suggestion and Face entities, saving per face and publishing the tracked
 * changes at the end. Processing state moves from Idle to Working, then to Idle or Error, and each
 * move raises ChangeProcessorStateChanged.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// The facial recognition service manages the face recognizer
    /// It recognizes faces and saves people data
    /// </summary>
    public class FaceRecognitionService : DataAwareServiceBase, IFaceRecognitionService
    {
        /// <summary>
        /// Every recognizer call in this class goes through this API, including the long
        /// WaitForChanges call made by the monitor loop.
        /// </summary>
        private IFaceRecognitionApi faceRecognitionApi;
        private IPeopleService peopleService;
        private ISuggestionService suggestionService;
        private IFaceService faceService;
        private IThumbnailService thumbnailService;
        /// <summary>
        /// Stays null until Initialize runs; Shutdown checks for null, but the two MonitorFor
        /// methods call into it directly, so Initialize has to come before them.
        /// </summary>
        private ChangeMonitor? changeMonitor;
        /// <summary>
        /// Used by FacesReceived to reset, raise and refresh the people-in-cache count that limits
        /// the creation of identified people.
        /// </summary>
        private ILicenseManagerService licenseManagerService;
        private const int WAIT_FOR_CHANGES_TIMEOUT = 7200;   // Timeout after 2 hours - set to a very long time to avoid timeouts while processing a large number of changes.

        /// <summary>
        /// Raised from the monitor's background thread, so handlers run on that thread rather than
        /// on the thread that queued the ids.
        /// </summary>
        public event EventHandler<FaceRecognitionChangeProcessorStateArgs>? ChangeProcessorStateChanged;

        /// <summary>
        /// Written only by OnFaceRecognitionChangeProcessorStateChanged; the constructor starts it
        /// at Idle.
        /// </summary>
        private FaceRecognitionChangeProcessorState changeProcessorState;
        public FaceRecognitionChangeProcessorState ChangeProcessorState => changeProcessorState;

        /// <summary>
        /// Stores dependencies and sets the Idle state only; no monitoring thread exists until
        /// Initialize is called.
        /// </summary>
        public FaceRecognitionService(IDbContextScopeFactory dbContextScopeFactory, IFaceRecognitionApi faceRecognitionApi, IPeopleService peopleService,
                                      ISuggestionService suggestionService, IFaceService faceService, IThumbnailService thumbnailService, ILicenseManagerService licenseManagerService) : base(dbContextScopeFactory, "FaceRecognitionService")
        {
            this.faceRecognitionApi = faceRecognitionApi;
            this.peopleService = peopleService;
            this.suggestionService = suggestionService;
            this.faceService = faceService;
            this.thumbnailService = thumbnailService;
            this.licenseManagerService = licenseManagerService;
            this.changeProcessorState = FaceRecognitionChangeProcessorState.Idle;
        }

        /// <summary>
        /// Creating the ChangeMonitor immediately starts its background loop, which then blocks
        /// until the first monitor signal arrives.
        /// </summary>
        public void Initialize()
        {
            changeMonitor = new ChangeMonitor(this);
        }

        /// <summary>
        /// Adds faces without a subject by forwarding null to the two-argument overload.
        /// </summary>
        public Task AddFaces(string[] faceIds) => AddFaces(faceIds, null);

        /// <inheritdoc cref="IFaceRecognitionService.AddFaces"/>
        public Task AddFaces(string[] faceIds, string? subject)
        {
            // The pass-through methods below change only the recognizer's state. Local Face,
            // Person and Suggestion rows change later, when the monitor receives the resulting
            // face changes and FacesReceived applies them.
            return faceRecognitionApi.AddFaces(faceIds, subject);
        }

        /// <inheritdoc cref="IFaceRecognitionService.SetSubject"/>
        public Task SetSubject(string[] faceIds, string subject)
        {
            // Passes true as the API's third argument, the same value RenameSubject passes.
            return faceRecognitionApi.SetSubject(faceIds, subject, true);
        }

        /// <inheritdoc cref="IFaceRecognitionService.DeleteFaces"/>
        public Task DeleteFaces(string[] faceIds)
        {
            return faceRecognitionApi.DeleteFaces(faceIds);
        }

        /// <inheritdoc cref="IFaceRecognitionService.DeleteSubjects"/>
        public Task DeleteSubjects(string[] subjects)
        {
            return faceRecognitionApi.DeleteSubjects(subjects);
        }

        /// <inheritdoc cref="IFaceRecognitionService.ResetSubject"/>
        public Task ResetSubject(string[] faceIds)
        {
            return faceRecognitionApi.ResetSubject(faceIds);
        }

        /// <inheritdoc cref="IFaceRecognitionService.RenameSubject"/>
        public Task RenameSubject(string sourceSubject, string destinationSubject)
        {
            return faceRecognitionApi.RenameSubject(sourceSubject, destinationSubject, true);
        }

        /// <inheritdoc cref="IFaceRecognitionService.RejectSuspect"/>
        public Task RejectSuspect(string subject, string[] faceIds)
        {
            return faceRecognitionApi.RejectSuspect(subject, faceIds);
        }


        /// <inheritdoc cref="IFaceRecognitionService.UndoRejectSuspect"/>
        public Task UndoRejectSuspect(string[] faceIds)
        {
            return faceRecognitionApi.UndoRejectSuspect(faceIds);
        }


        /// <inheritdoc cref="IFaceRecognitionService.MergeSubjects"/>
        public Task MergeSubjects(string[] fromSubjects, string toSubject)
        {
            return faceRecognitionApi.MergeSubjects(fromSubjects, toSubject);
        }



        /// <inheritdoc cref="IFaceRecognitionService.MonitorForFaceIdChanges"/>
        public void MonitorForFaceIdChanges(string[] faceIds)
        {
            // The id list is joined only when tracing is on, which avoids string work on large
            // batches otherwise. Example: 8 ids log the first five, Count=>8 and a trailing
            // ellipsis; 3 ids log all three.
            if(Logger.IsTraceEnabled)
            {
                if (faceIds != null && faceIds.Length > 5)
                    Logger.Trace("MonitorForFaceIdChanges(Count=>{1} Ids=> {0} .....", string.Join(",", System.Linq.Enumerable.Take(faceIds, 5)), faceIds.Length);
                else
                    Logger.Trace("MonitorForFaceIdChanges(Count=>{1} Ids=> {0}", string.Join(",", faceIds), faceIds.Length);

            }
            // Queues the ids and wakes the monitor loop, then returns without waiting for any
            // recognizer result.
            changeMonitor.MonitorForFaceIdChanges(faceIds);
        }

        /// <inheritdoc cref="IFaceRecognitionService.MonitorForSuspectChanges"/>
        public void MonitorForSuspectChanges(string[] suspects)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("MonitorForSuspectChanges(Ids=> {0}", string.Join(",", suspects));
            }
            // Takes the same queue-and-signal path as face ids; suspects go to a separate pending
            // list but wake the same event.
            changeMonitor.MonitorForSuspectChanges(suspects);
        }


        /// <summary>
        /// Stops the monitor loop and can block the caller for up to five seconds; does nothing
        /// when Initialize never ran.
        /// </summary>
        public void Shutdown()
        {
            if (changeMonitor != null)
                changeMonitor.Shutdown();
        }

        private void OnFaceRecognitionChangeProcessorStateChanged(FaceRecognitionChangeProcessorState newState)
        {
            OnFaceRecognitionChangeProcessorStateChanged(newState, null);
        }

        /// <summary>
        /// The field is updated before the event fires, so handlers that read ChangeProcessorState
        /// see the new value. The error message is null except for the Error state raised from the
        /// monitor's catch block.
        /// </summary>
        private void OnFaceRecognitionChangeProcessorStateChanged(FaceRecognitionChangeProcessorState newState, string? errorMessage)
        {
            Logger.Debug($"OnFaceRecognitionChangeProcessorStateChanged(current:'{changeProcessorState}'; new:'{newState}' )");
            this.changeProcessorState = newState;
            ChangeProcessorStateChanged?.Invoke(this, new FaceRecognitionChangeProcessorStateArgs(changeProcessorState, errorMessage));
        }

        #region ChangeMonitor
        /// <summary>
        /// Keeps track of face ids and suspects that should be monitored for changes
        /// </summary>
        class ChangeMonitor
        {
            /// <summary>
            /// A static logger shared by every monitor instance, separate from the service's own
            /// Logger.
            /// </summary>
            private static ILogger logger = LogManager.GetCurrentClassLogger();

            private FaceRecognitionService faceRecognitionService;
            /// <summary>
            /// Auto-reset, so several Set calls made before the loop reaches WaitOne collapse into
            /// one wake-up. The loop then drains both pending lists at once, so no queued id is
            /// lost.
            /// </summary>
            private System.Threading.AutoResetEvent hasChangesEvent;
            private System.Threading.AutoResetEvent waitForChangesDone;
            private List<string> monitoringSuspects;
            private List<string> monitoringFaceIds;
            /// <summary>
            /// Face ids already handed to FacesReceived during the current monitoring round. It
            /// stays null until the first MonitorFor call creates it.
            /// </summary>
            private HashSet<string> processedFaceIds;

            private Task monitorTask;

            public bool IsActivelyMonitoring { get; private set; }

            /// <summary>
            /// Guards the two pending lists and processedFaceIds, which are touched both by caller
            /// threads and by the loop thread.
            /// </summary>
            private object locker = new object();
            /// <summary>
            /// Checked by the loop right after WaitOne returns, so Shutdown must set it before
            /// signalling.
            /// </summary>
            private bool isShuttingDown = false;
            public ChangeMonitor(FaceRecognitionService faceRecognitionService)
            {
                this.faceRecognitionService = faceRecognitionService;

                hasChangesEvent = new System.Threading.AutoResetEvent(false);
                waitForChangesDone = new System.Threading.AutoResetEvent(false);
                monitoringSuspects = new List<string>();
                monitoringFaceIds = new List<string>();

                // The loop runs on a thread-pool thread for the life of the monitor; the task is
                // kept so Shutdown can wait on it.
                monitorTask = System.Threading.Tasks.Task.Run(() => MonitorForChangesAsync());
            }

            /// <summary>
            /// Starts the process of monitoring for changes
            /// </summary>
            /// <param name="suspects">New suspect tags to be monitored</param>
            public void MonitorForSuspectChanges(string[] suspects)
            {
                lock (locker)
                {
                    // A new de-dup set starts only when nothing is pending. Example: a call made
                    // after the loop drained the lists creates a fresh set, so faces reported in
                    // the previous round can be processed again. A second call arriving before the
                    // drain keeps the current set.
                    if (!System.Linq.Enumerable.Any(monitoringFaceIds) && !System.Linq.Enumerable.Any(monitoringSuspects))
                        processedFaceIds = new HashSet<string>();
                    monitoringSuspects.AddRange(suspects);
                }
                // Signalled outside the lock; the loop takes the lock itself when it snapshots the
                // lists.
                hasChangesEvent.Set();
            }

            /// <summary>
            /// Starts the process of monitoring for changes
            /// </summary>
            /// <param name="faceIds">face ids to be monitored</param>
            public void MonitorForFaceIdChanges(string[] faceIds)
            {
                lock (locker)
                {
                    if (!System.Linq.Enumerable.Any(monitoringFaceIds) && !System.Linq.Enumerable.Any(monitoringSuspects))
                        processedFaceIds = new HashSet<string>();
                    monitoringFaceIds.AddRange(faceIds);
                }
                hasChangesEvent.Set();
            }

            /// <summary>
            /// Signals the monitor task to stop and waits briefly for it to finish
            /// </summary>
            public void Shutdown()
            {
                logger.Debug("Shutdown()");
                // The flag is set before Set so the woken loop breaks out instead of starting
                // another wait.
                isShuttingDown = true;
                hasChangesEvent.Set();

                // If the loop is inside WaitForChanges, which can run up to
                // WAIT_FOR_CHANGES_TIMEOUT, this returns false after 5000 ms and only a warning is
                // logged. The task is left running.
                bool bDone = monitorTask.Wait(5000);
                if (!bDone)
                {
                    logger.Warn("WARNING!! The monitor task did not shutdown in time!");
                }
            }

            /// <summary>
            /// Queries the face recognition service to retrieve changed face details
            /// </summary>
            /// <returns>changed faces</returns>
            private Task<RecognizedFace[]> CreateWaitForChangesTask()
            {
                // The API call runs in its own task; its result, which may be null, becomes the
                // task result that the loop reads.
                return Task<RecognizedFace[]>.Run(async () =>
                {
                    RecognizedFace[] recognizedFaces = null;
                    try
                    {
                        logger.Debug("WaitForChanges() started");
                        recognizedFaces = await faceRecognitionService.faceRecognitionApi.WaitForChanges(WAIT_FOR_CHANGES_TIMEOUT);
                        logger.Debug("WaitForChanges() Completed with {0} changes", recognizedFaces?.Length);
                        waitForChangesDone.Set();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Unhandled exception while executing wait for changes!");
                        // Rethrowing faults the task, so the loop's await throws and its catch
                        // moves the state to Error.
                        throw;
                    }
                    return recognizedFaces;
                });
            }

            /// <summary>
            /// Updates faces, thumbnails, suggestions and people based on the list of changed faces provided
            /// </summary>
            /// <param name="recognizedFaces"></param>
            private void ProcessDistinctFaces(RecognizedFace[] recognizedFaces)
            {
                try
                {
                    // A null result from WaitForChanges skips processing, but the finally below
                    // still reports Idle.
                    if (recognizedFaces == null) return;

                    List<RecognizedFace> distinctFaces = new List<RecognizedFace>();
                    lock (locker)
                    {
                        // The check and the add happen under the lock, so the set stays consistent
                        // with resets from the MonitorFor methods. Example: for faces a, b, a with
                        // a already processed, only b passes; with an empty set, a and b pass once
                        // each.
                        foreach (RecognizedFace face in recognizedFaces)
                        {
                            if (!processedFaceIds.Contains(face.FaceId))
                            {
                                processedFaceIds.Add(face.FaceId);
                                distinctFaces.Add(face);
                            }
                        }
                    }

                    // FacesReceived runs outside the lock but on this loop thread, so no new round
                    // starts until it returns.
                    if (distinctFaces.Any())
                        faceRecognitionService.FacesReceived(distinctFaces.ToArray());
                }
                finally
                {
                    // Reports Idle whether or not FacesReceived threw.
                    faceRecognitionService.OnFaceRecognitionChangeProcessorStateChanged(FaceRecognitionChangeProcessorState.Idle);
                }
            }

            /// <summary>
            /// Async task that waits for changes (from the face recognition service) and processes the changed faces appropriately
            /// </summary>
            private async Task MonitorForChangesAsync()
            {
                logger.Debug("MonitorForChangesAsync() starting...");

                while (true)
                {
                    logger.Debug("Start waiting for something to monitor..");
                    // Blocks a thread-pool thread with no timeout until a MonitorFor call or
                    // Shutdown signals.
                    bool bSignaled = hasChangesEvent.WaitOne();

                    // WaitOne without a timeout only returns true, so this flag alone decides
                    // between exiting and starting another round.
                    if (isShuttingDown)
                    {
                        logger.Debug("Shutdown command received");
                        break;
                    }

                    if (bSignaled)
                    {
                        logger.Debug("Signal received!");
                        IsActivelyMonitoring = true;
                        try
                        {
                            string[] faceIds;
                            string[] suspects;
                            // The lists are snapshotted and cleared under the lock; ids queued
                            // after this point wait for the next signal.
                            lock (locker)
                            {
                                faceIds = monitoringFaceIds.ToArray();
                                suspects = monitoringSuspects.ToArray();
                                monitoringFaceIds.Clear();
                                monitoringSuspects.Clear();
                            }
                            logger.Debug("Monitoring for changes to {0} suspects and {1} faces", suspects.Length, faceIds.Length);

                            waitForChangesDone.Reset();
                            // Working is raised before the recognizer wait, so subscribers see the
                            // round start even when the wait lasts a long time.
                            faceRecognitionService.OnFaceRecognitionChangeProcessorStateChanged(FaceRecognitionChangeProcessorState.Working);

                            var changedFacesTask = CreateWaitForChangesTask();

                            // An exception from the API task surfaces here and is handled by the
                            // catch below.
                            await changedFacesTask;

                            // Reading Result does not block here, because the await above has
                            // already completed the task.
                            var recognizedFaces = changedFacesTask.Result;
                            ProcessDistinctFaces(recognizedFaces);
                            
                            faceRecognitionService.OnFaceRecognitionChangeProcessorStateChanged(FaceRecognitionChangeProcessorState.Idle);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Unexpected error while monitoring for api changes!");
                            // Error carries the exception message to subscribers. The loop then
                            // returns to waiting, so the next signal starts a new round.
                            faceRecognitionService.OnFaceRecognitionChangeProcessorStateChanged(FaceRecognitionChangeProcessorState.Error, ex.Message);
                        }

                        finally
                        {
                            // Cleared even after an error, so IsActivelyMonitoring is true only
                            // while a round is in progress.
                            IsActivelyMonitoring = false;
                        }
                    }
                }

                logger.Debug("MonitorForChangesAsync() exiting...");
            }

        }
        #endregion ChangeMonitor

        #region FaceReceived
        /// <summary>
        /// Applies each recognized face to the database in its own joined DbContextScope, taking
        /// exactly one branch in this order: suspect, then cluster, then subject, otherwise
        /// clearing. Example: a face that carries both a suspect and a cluster goes only through
        /// the suspect branch. Entity changes are collected in one IEntityChangeTracker and
        /// published once after all faces.
        /// </summary>
        private void FacesReceived(RecognizedFace[] recognizedFaces)
        {
            Logger.Debug("FacesReceived(Count={0})", recognizedFaces.Length);
            try
            {

                // Resolved from the MvvmCross container on each call, so all faces of a batch
                // share one tracker and a single publish.
                var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
                int numberOfWhiteLabeledEventFaceChanges = 0;
                if(recognizedFaces.Length > 0)
                {
                    // Resets the in-cache count before the batch. The count grows as identified
                    // people are created here, so limit checks include people created earlier in
                    // the same batch.
                    licenseManagerService.PeopleInCache = 0;
                    if (licenseManagerService.HasPeopleCountConstraint())
                        licenseManagerService.UpdatePeopleCountConstraint();
                }
                foreach (var recognizedFace in recognizedFaces)
                {
                    Logger.Debug("Processing face with ExternalId {0}", recognizedFace.FaceId);


                    Face face = null;
                    using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
                    {
                        // workDoneForFace decides between updating the face and counting it in
                        // numberOfWhiteLabeledEventFaceChanges. skippedForFace records that the
                        // face has no person or was detached from an unidentified one, which
                        // allows a new suggestion.
                        bool workDoneForFace = true;
                        bool skippedForFace = false;

                        // Loads the suggestion and the person eagerly, because every branch below
                        // reads face.Suggestion and face.Person.
                        face = faceService.GetQueryable().Include(f => f.Suggestion).Include(f => f.Person).FirstOrDefault(f => f.ExternalId == recognizedFace.FaceId);

                        if (face == null)
                        {
                            Logger.Warn("Could not load face with externalId {0}. Skipping processing!", recognizedFace.FaceId);
                            // continue leaves the scope without SaveChanges and without adding to
                            // the counter.
                            continue;
                        }
                        // Saved-for-later faces also skip SaveChanges and the counter.
                        if (face.SavedForLater)
                        {
                            // Do not overwrite user-assigned person state for faces saved for later identification
                            Logger.Debug("Skipping recognition update for SavedForLater face {0} (externalId {1})", face.Id, recognizedFace.FaceId);
                            continue;
                        }

                        if (!string.IsNullOrEmpty(recognizedFace.Suspect))
                        {
                            Logger.Debug("Face {0} has a suspect of {1}", recognizedFace.FaceId, recognizedFace.Suspect);
                            bool suspectRedundant = false;
                            Person suspect = null;
                            if (face.Suggestion != null)
                            {
                                suspect = peopleService.Find(face.Suggestion.PersonId);
                                // Names are compared case-insensitively through ToLower. Example:
                                // a suggestion pointing at 'Anna' with a suspect of 'anna' is
                                // redundant, so nothing changes and the face is counted.
                                if (suspect != null && !string.IsNullOrEmpty(suspect.Name) && suspect.Name.ToLower() == recognizedFace.Suspect.ToLower())
                                {
                                    Logger.Info("Redundant notification. Face already has suspect of {0}", recognizedFace.Suspect);
                                    suspectRedundant = true;
                                    workDoneForFace = false;
                                }
                            }

                            // The second redundancy case: the face is not deleted and already
                            // belongs to an identified person with that name.
                            if (!suspectRedundant && !face.Deleted && face.Person != null && face.Person.IdentificationStatus == PersonIdentificationStatus.Identified &&
                                !string.IsNullOrEmpty(face.Person.Name) && face.Person.Name.ToLower() == recognizedFace.Suspect.ToLower())
                            {
                                Logger.Info("Redundant notification. Face {0} is already identified as '{1}'", face.Id, recognizedFace.Suspect);
                                suspectRedundant = true;
                                workDoneForFace = false;
                            }

                            if (!suspectRedundant)
                            {
                                // Looked up by name again, because the redundancy checks may have
                                // matched a different person or none at all.
                                suspect = peopleService.GetPersonWithName(recognizedFace.Suspect);
                                bool createdNewSuspectPerson = false;
                                if (suspect == null)
                                {
                                    // When the limit check fails, suspect stays null, the block
                                    // below is skipped and the face is only counted.
                                    if (!LicensingUtils.CanCreateIdentifiedPerson(licenseManagerService))
                                    {
                                        Logger.Warn("Skipping creation of identified person '{0}' from recognition suspect — people count limit reached ({1}/{2})",
                                            recognizedFace.Suspect, licenseManagerService.AmountOfIdPeople() + licenseManagerService.PeopleInCache,
                                            licenseManagerService.MaxIdPeopleAllowed);
                                        workDoneForFace = false;
                                    }
                                    else
                                    {
                                        Logger.Warn("Received a suspect for an unknown person!?");
                                        if (licenseManagerService.HasPeopleCountConstraint())
                                            licenseManagerService.PeopleInCache = licenseManagerService.PeopleInCache + 1;
                                        // ThumbnailId.Value throws when the face has no thumbnail,
                                        // and the outer catch then ends the whole batch.
                                        suspect = peopleService.CreateNewIdentifiedPerson(recognizedFace.Suspect, face.ThumbnailId.Value);
                                        peopleService.Add(suspect);
                                        entityChangeTracker.AddNewPerson(suspect);
                                        createdNewSuspectPerson = true;
                                    }
                                }

                                if (suspect != null)
                                {
                                    Suggestion suggestionForChanging = null;
                                    if (face.Suggestion != null)
                                        suggestionForChanging = face.Suggestion;

                                    if (!face.Deleted)
                                    {
                                        if (face.PersonId != null)
                                        {
                                            //If the person does not already have this face, add it to the list of faces
                                            //NOTE: If the suspect person was just added, then they should have no faces yet

                                            Person originalPerson = peopleService.Find(face.PersonId);
                                            // Only faces on an unidentified person are detached. A
                                            // face already on an identified person keeps it and
                                            // skippedForFace stays false, which blocks a new
                                            // suggestion below unless the suspect was just
                                            // created.
                                            if (originalPerson?.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                                            {
                                                entityChangeTracker.AddModifiedPerson(face.Person);
                                                entityChangeTracker.AddOrphanedPersonId(face.PersonId.Value);

                                                //Find all the faces that belong to the person associated with the current suspect face
                                                //and add them to the suspect person's faces collection
                                                var personFaces = faceService.GetQueryable().Where(f => f.PersonId == originalPerson.Id).ToList();
                                                // The other faces of the person are marked modified,
                                                // so the tracker republishes them after the person
                                                // loses this face.
                                                foreach (var personFace in personFaces.Where(f => f.Id != face.Id).ToList())
                                                    entityChangeTracker.AddModifiedFace(personFace);

                                                // A face that already belongs to the suspect stays
                                                // attached; any other face is freed so that a
                                                // suggestion can point it at the suspect.
                                                if (face.PersonId != suspect.Id)
                                                {
                                                    face.PersonId = null;
                                                    face.SuggestionCandidate = false;
                                                    entityChangeTracker.AddModifiedFace(face);
                                                }
                                                skippedForFace = true;

                                            }
                                        }
                                        else
                                        {
                                            // A face with no person is free to receive a
                                            // suggestion.
                                            skippedForFace = true;
                                        }
                                    }

                                    bool suggestionChange = false;
                                    if (suggestionForChanging != null)
                                    {
                                        //If the suspected person differs from the person the suggestion is assigned to, delete the suggestion
                                        if (suggestionForChanging.PersonId != suspect.Id)
                                        {
                                            // The old suggestion's person is marked modified and
                                            // orphaned. suggestionChange then sends the flow into
                                            // the creation block below, so the old suggestion is
                                            // deleted and replaced.
                                            Person originalPerson = peopleService.Find(suggestionForChanging.PersonId);
                                            entityChangeTracker.AddModifiedPerson(originalPerson);
                                            entityChangeTracker.AddOrphanedPersonId(originalPerson.Id);

                                            suggestionService.Delete(suggestionForChanging);
                                            entityChangeTracker.DeleteSuggestion(suggestionForChanging);
                                            suggestionForChanging = null;
                                            suggestionChange = true;
                                        }
                                    }
                                    else
                                    {
                                        //Otherwise, if no other person exists in the image that already matches the suspect,
                                        //associate a new suggestion with the suspect person

                                        if (!face.Deleted && face.PersonId != suspect.Id && (skippedForFace || createdNewSuspectPerson))
                                        {
                                            // Reached only when the face is not deleted, is not
                                            // already the suspect's, and is either free or the
                                            // suspect was just created. Example: a deleted face,
                                            // or a face on an identified person whose suspect was
                                            // found rather than created, goes to the else and is
                                            // counted.
                                            suggestionChange = true;
                                        }
                                        else
                                        {
                                            workDoneForFace = false;
                                        }
                                    }

                                    if (suggestionChange)
                                    {
                                        // The suspect must not appear twice on one image. Another
                                        // live face already assigned to the suspect, or another
                                        // suggestion for the suspect on the same image, blocks the
                                        // new suggestion.
                                        var peopleWithIdsInImage = faceService.GetQueryable().Where(f => f.PersonId == suspect.Id && f.NordetiaImageId == face.NordetiaImageId && !f.Deleted && f.Id != face.Id).Select(f => f.Id).ToList();
                                        var suggestionsWithPersonIdsInImage = suggestionService.GetQueryable().Where(s => s.PersonId == suspect.Id && s.NordetiaImageId == face.NordetiaImageId && s.FaceId != face.Id).Any();
                                        
                                        if (peopleWithIdsInImage.Count == 0 && !suggestionsWithPersonIdsInImage)
                                        {
                                            // NordetiaImageId falls back to 0 when the face has no
                                            // image.
                                            suggestionForChanging = new Suggestion() { Face = face, FaceId = face.Id, Person = suspect, PersonId = suspect.Id, NordetiaImageId = face.NordetiaImageId.GetValueOrDefault(), CreateDate = DateTime.Now };
                                            suggestionService.Add(suggestionForChanging);
                                            entityChangeTracker.AddNewSuggestion(suggestionForChanging);

                                            Logger.Info("Created suggestion for face {0} (image {1}) -> person {2} ('{3}')", face.Id, face.NordetiaImageId, suspect.Id, suspect.Name);

                                            // A newly created person is already tracked as new, so
                                            // only an existing suspect is marked modified.
                                            if (!createdNewSuspectPerson)
                                                entityChangeTracker.AddModifiedPerson(suspect);
                                        }
                                        else
                                        {
                                            Logger.Debug("Skipping suggestion for face {0} -> '{1}' on image {2}: person already present on image (faces={3}, otherSuggestion={4})",
                                            face.Id, suspect.Name, face.NordetiaImageId, peopleWithIdsInImage.Count, suggestionsWithPersonIdsInImage);

                                            // Example: a face whose person was left in place
                                            // (PersonId set, skippedForFace false) ends up
                                            // unchanged and counted, while a freed or unassigned
                                            // face still counts as work.
                                            workDoneForFace = workDoneForFace && (face.PersonId == null || skippedForFace);
                                        }
                                    }
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(recognizedFace.Cluster))
                        {
                            Logger.Debug("Face {0} has a cluster of {1}", recognizedFace.FaceId, recognizedFace.Cluster);

                            // Cluster branch: any suggestion is deleted first and its person is
                            // marked modified and orphaned.
                            bool suggestionCleared = false;
                            //clear any suggestions
                            if(face.Suggestion != null)
                            {
                                Person originalPerson = peopleService.Find(face.Suggestion.PersonId); 
                                entityChangeTracker.AddModifiedPerson(originalPerson);
                                entityChangeTracker.AddOrphanedPersonId(originalPerson.Id);

                                suggestionService.Delete(face.Suggestion);
                                entityChangeTracker.DeleteSuggestion(face.Suggestion);
                                suggestionCleared = true;
                            }

                            bool alreadyMatchesCluster = false;
                            if (face.Person != null)
                            {
                                // An identified person keeps the face even when its cluster
                                // differs. Work is recorded for a matching face only when a
                                // suggestion was cleared.
                                if(face.Person.ExternalClusterId == recognizedFace.Cluster || face.Person.IdentificationStatus == PersonIdentificationStatus.Identified)
                                {
                                    alreadyMatchesCluster = true;
                                    if (!suggestionCleared)
                                        workDoneForFace = false;
                                }
                                else
                                {
                                    // The old unidentified person of another cluster loses the
                                    // face and is marked orphaned.
                                    entityChangeTracker.AddModifiedPerson(face.Person);
                                    entityChangeTracker.AddOrphanedPersonId(face.PersonId.Value);
                                }
                            }

                            if (!alreadyMatchesCluster)
                            {
                                var cluster = peopleService.GetPersonWithCluster(recognizedFace.Cluster);
                                if (cluster == null)
                                {
                                    Logger.Debug("Creating new person with cluster {0}", recognizedFace.Cluster);
                                    cluster = peopleService.CreateNewUnidentifiedPerson(recognizedFace.Cluster);
                                    peopleService.Add(cluster);
                                    entityChangeTracker.AddNewPerson(cluster);
                                }
                                else
                                {
                                    entityChangeTracker.AddModifiedPerson(cluster);
                                    // Existing cluster members are marked modified, so the tracker
                                    // publishes the person together with all its faces.
                                    foreach (var existingClusterFace in cluster.Faces)
                                        entityChangeTracker.AddModifiedFace(existingClusterFace);
                                }

                                //Add the face to the person's faces collection
                                cluster.Faces.Add(face);
                            }
                        }
                        else if (!string.IsNullOrEmpty(recognizedFace.Subject))
                        {
                            Logger.Debug("Face {0} is now associated with subject {1}", face.Id, recognizedFace.Subject);

                            // Subject branch: any suggestion is deleted; its person is marked
                            // modified only when it is found.
                            bool suggestionCleared = false;
                            //clear any suggestions
                            if (face.Suggestion != null)
                            {
                                Logger.Debug("Clearing suggestion for person with specified Subject");
                                Person foundPerson = peopleService.Find(face.Suggestion.PersonId);
                                if (foundPerson != null)
                                {
                                    entityChangeTracker.AddModifiedPerson(foundPerson);
                                    entityChangeTracker.AddOrphanedPersonId(foundPerson.Id);
                                }

                                suggestionService.Delete(face.Suggestion);
                                entityChangeTracker.DeleteSuggestion(face.Suggestion);
                                suggestionCleared = true;
                            }
                            bool identifiedAtFaceLevel = false;
                            if (face.Person != null)
                            {
                                // Names are matched case-insensitively. Example: subject 'ben' on
                                // a face already linked to 'Ben' needs no change; if no suggestion
                                // was cleared, the face is counted.
                                if(!string.IsNullOrEmpty(face.Person.Name) && face.Person.Name.ToLower() == recognizedFace.Subject.ToLower())
                                {
                                    Logger.Debug("Face {0} is already linked to person '{1}' (id={2}). Nothing to do..", face.Id, recognizedFace.Subject, face.Person.Id);
                                    identifiedAtFaceLevel = true;
                                    if (!suggestionCleared)
                                        workDoneForFace = false;
                                }
                            }

                            if (!identifiedAtFaceLevel)
                            {
                                var person = peopleService.GetPersonWithName(recognizedFace.Subject);

                                // Check license constraints when the recognizer identifies someone who doesn't exist yet
                                if (person == null && !LicensingUtils.CanCreateIdentifiedPerson(licenseManagerService))
                                {
                                    // When creation is refused, the face keeps its current person,
                                    // and any suggestion cleared above stays deleted.
                                    Logger.Warn("Skipping creation of identified person '{0}' from recognition subject — people count limit reached ({1}/{2})",
                                        recognizedFace.Subject,
                                        licenseManagerService.AmountOfIdPeople() + licenseManagerService.PeopleInCache,
                                        licenseManagerService.MaxIdPeopleAllowed);
                                    workDoneForFace = false;
                                }
                                else
                                {
                                    if (face.Person != null)
                                    {
                                        // The face moves to the subject's person, and the old
                                        // person is marked modified and orphaned.
                                        Logger.Warn("Face {0} was associated to person '{1}' (id={2}). This association will be broken", face.Id, face.Person.Name, face.Person.Id);
                                        entityChangeTracker.AddModifiedPerson(face.Person);
                                        entityChangeTracker.AddOrphanedPersonId(face.PersonId.Value);
                                    }

                                    if (person == null)
                                    {
                                        Logger.Debug("No person existed with subject {0}. Creating new person..", recognizedFace.Subject);
                                        if (licenseManagerService.HasPeopleCountConstraint())
                                            licenseManagerService.PeopleInCache = licenseManagerService.PeopleInCache + 1;
                                        // The same thumbnail precondition as in the suspect branch
                                        // applies: ThumbnailId.Value must be set.
                                        person = peopleService.CreateNewIdentifiedPerson(recognizedFace.Subject, face.ThumbnailId.Value);
                                        person.Faces.Add(face);
                                        peopleService.Add(person);
                                        entityChangeTracker.AddNewPerson(person);
                                    }
                                    else
                                    {
                                        person.Faces.Add(face);
                                        entityChangeTracker.AddModifiedPerson(person);

                                    }

                                    if (face.NordetiaImageId.HasValue)
                                    {
                                        // Marks the Keywords and FaceRegions metadata sections of
                                        // the image dirty; faces without an image skip this.
                                        entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.Keywords | MetadataSections.FaceRegions);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logger.Debug("Face has no subject, suspect or cluster. Clearing suggestion & person for face");
                            if (face.Suggestion != null)
                            {
                                suggestionService.Delete(face.Suggestion);
                                entityChangeTracker.DeleteSuggestion(face.Suggestion);
                            }
                            // Detaching marks the old person orphaned and, when there is an image,
                            // its metadata dirty, as in the subject branch.
                            if (face.PersonId != null)
                            {
                                entityChangeTracker.AddModifiedPerson(face.Person);
                                entityChangeTracker.AddOrphanedPersonId(face.PersonId.Value);

                                face.PersonId = null;
                                face.SuggestionCandidate = false;

                                if (face.NordetiaImageId.HasValue)
                                    entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.Keywords | MetadataSections.FaceRegions);
                            }

                        }

                        // The fallback branch never clears workDoneForFace, so faces that take it
                        // are always updated.
                        if (workDoneForFace)
                        {
                            entityChangeTracker.AddModifiedFace(face);
                            faceService.Update(face);
                        } else
                            numberOfWhiteLabeledEventFaceChanges++;

                        // Changes are saved per face, so earlier faces stay saved even if a later
                        // one throws. SaveChanges runs through SqliteBusyRetry with the argument
                        // 5.
                        SqliteBusyRetry.Run(() => dbContextScope.SaveChanges(), Logger, "FacesReceived SaveChanges", 5);

                        // Refreshes the limit after each save, so the next face's
                        // CanCreateIdentifiedPerson check sees the stored people.
                        if (licenseManagerService.HasPeopleCountConstraint())
                            licenseManagerService.UpdatePeopleCountConstraint();
                    }
                }
                // Publishing once after the loop blocks this thread on Wait. An exception thrown
                // before this point skips publishing for the whole batch.
                entityChangeTracker.PublishChangesToDataProvider().Wait();
                // Example: 10 faces received with 3 unchanged log 3 and 30.00%.
                if( recognizedFaces.Length > 0 && numberOfWhiteLabeledEventFaceChanges > 0)
                    Logger.Debug("Of {0} face changes received, {1} (or {2:#.00}%) were redundant.", recognizedFaces.Length, numberOfWhiteLabeledEventFaceChanges, ((double)numberOfWhiteLabeledEventFaceChanges / recognizedFaces.Length) * 100);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller, ProcessDistinctFaces, then reports Idle
                // rather than Error.
                Logger.Error(ex, "Unexpected error handling facesReceived!");
            }
        }
        #endregion FacesReceived

    }
}
