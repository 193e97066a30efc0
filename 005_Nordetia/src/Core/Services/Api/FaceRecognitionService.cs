/*
 * Connects the app's face and people data to a face recognition backend. The public methods pass
 * face and subject edits straight to the API object. A nested ChangeProcessor runs one background
 * loop that waits on the API for recognized-face changes. The Monitor methods queue face IDs or
 * suspects and wake that loop, which drops faces it has already handled and passes the rest to
 * ProcessRecognizedFaces. That method reconciles each face with the local suggestions, people and
 * clusters, then publishes the collected changes once. Initialize must run before any Monitor
 * call, Shutdown stops the loop, and every state update is raised through
 * ChangeProcessorStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using System.Diagnostics;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// The nested ChangeProcessor calls back into this instance's private API field,
    /// ProcessRecognizedFaces and UpdateChangeProcessorState, so all change handling runs through
    /// the instance that created it.
    /// </summary>
    public class FaceRecognitionService : DataAwareServiceBase, IFaceRecognitionService
    {
        /// <summary>
        /// Raised every time the state is set, even when it does not change, because
        /// UpdateChangeProcessorState never compares old and new values; only the Error update
        /// passes a non-null message.
        /// </summary>
        public event EventHandler<FaceRecognitionChangeProcessorStateArgs> ChangeProcessorStateChanged;

        public FaceRecognitionChangeProcessorState ChangeProcessorState => _changeProcessorState;

        #region Class Members

        /// <summary>
        /// Backend that every public face and subject operation forwards to, and that the change
        /// loop waits on for recognized faces.
        /// </summary>
        private IFaceRecognitionApi _faceRecognitionApi;
        private IPeopleService _peopleService;
        private ISuggestionService _suggestionService;
        private IFaceService _faceService;
        private IThumbnailService _thumbnailService;
        /// <summary>
        /// Created by Initialize and null before it, so the two Monitor methods need Initialize
        /// first, while Shutdown checks for null.
        /// </summary>
        private ChangeProcessor _changeProcessorMonitor;
        /// <summary>
        /// Starts at the enum's default value and changes only through UpdateChangeProcessorState.
        /// </summary>
        FaceRecognitionChangeProcessorState _changeProcessorState;
        /// <summary>
        /// Holds the live people count that ProcessRecognizedFaces resets and increments, and the
        /// optional people-count constraint that is rechecked after each face.
        /// </summary>
        private ILicenseManagerService _licenseManagerService;

        #endregion

        #region Public Methods

        /// <summary>
        /// Creating the ChangeProcessor starts its background loop at once; the loop sleeps until
        /// something is queued or Shutdown signals it.
        /// </summary>
        public void Initialize( )
        {
            _changeProcessorMonitor = new ChangeProcessor( this );
        }

        /// <summary>
        /// Passes a null subject to the two-argument overload.
        /// </summary>
        public Task AddFaces( string[] faceIds )
        {
            return AddFaces( faceIds, null );
        }

        public Task AddFaces( string[] faceIds, string subject )
        {
            return _faceRecognitionApi.AddFaces( faceIds, subject );
        }

        /// <summary>
        /// Like the other forwarding methods, returns the API's task without awaiting it, so any
        /// failure surfaces only when the caller awaits the result.
        /// </summary>
        public Task SetSubject( string[] faceIds, string subject )
        {
            return _faceRecognitionApi.SetSubject( faceIds, subject, true );
        }

        public Task DeleteFaces( string[] faceIds )
        {
            return _faceRecognitionApi.DeleteFaces( faceIds );
        }

        public Task DeleteSubjects( string[] subjects )
        {
            return _faceRecognitionApi.DeleteSubjects( subjects );
        }

        public Task ResetSubject( string[] faceIds )
        {
            return _faceRecognitionApi.ResetSubject( faceIds );
        }

        public Task RenameSubject( string sourceSubject, string destinationSubject )
        {
            return _faceRecognitionApi.RenameSubject( sourceSubject, destinationSubject, true );
        }

        public Task RejectSuspect( string subject, string[] faceIds )
        {
            return _faceRecognitionApi.RejectSuspect( subject, faceIds );
        }

        public Task UndoRejectSuspect( string[] faceIds )
        {
            return _faceRecognitionApi.UndoRejectSuspect( faceIds );
        }

        public Task MergeSubjects( string[] fromSubjects, string toSubject )
        {
            return _faceRecognitionApi.MergeSubjects( fromSubjects, toSubject );
        }

        /// <summary>
        /// Only queues the IDs; the background loop picks them up on its next pass.
        /// </summary>
        public void MonitorForFaceIdChanges( string[] faceIds )
        {
            if ( Logger.IsTraceEnabled )
            {
                // Caps the trace at five IDs: with 8 IDs the message shows the first five, then
                // "..." and a count of 8.
                if ( faceIds != null && faceIds.Length > 5 )
                {
                    Logger.Trace( "Monitoring face IDs {faceIds}... ({count} face IDs)", string.Join( ", ", faceIds.Take( 5 ) ), faceIds.Length );
                }
                else
                {
                    Logger.Trace( "Monitoring face IDs {faceIds} ({count} face IDs)", string.Join( ", ", faceIds ), faceIds.Length );
                }
            }

            // Queuing wakes the change loop; IDs queued while it is busy are collected and trigger
            // one further pass after the current one.
            _changeProcessorMonitor.AddFaceIds( faceIds );
        }

        /// <summary>
        /// Works like MonitorForFaceIdChanges, except that every suspect is written to the trace
        /// with no cap.
        /// </summary>
        public void MonitorForSuspectChanges( string[] suspects )
        {
            if ( Logger.IsTraceEnabled )
            {
                Logger.Trace( "Monitoring changes for suspects {suspects} ...", string.Join( ", ", suspects ) );
            }

            _changeProcessorMonitor.AddSuspects( suspects );
        }

        /// <summary>
        /// Does nothing if Initialize was never called; otherwise blocks for up to five seconds
        /// while the loop ends.
        /// </summary>
        public void Shutdown( )
        {
            if ( _changeProcessorMonitor != null )
            {
                _changeProcessorMonitor.Stop( );
            }
        }

        #endregion

        #region Non-public methods

        private void UpdateChangeProcessorState( FaceRecognitionChangeProcessorState processorState )
        {
            UpdateChangeProcessorState( processorState, null );
        }

        /// <summary>
        /// Stores the new state before raising the event, so a handler that reads
        /// ChangeProcessorState sees the value it was notified of.
        /// </summary>
        private void UpdateChangeProcessorState( FaceRecognitionChangeProcessorState processorState, string errorMessage )
        {
            Logger.Debug( $"Change processor state moved from {_changeProcessorState} to {processorState}" );

            _changeProcessorState = processorState;
            ChangeProcessorStateChanged?.Invoke( this, new FaceRecognitionChangeProcessorStateArgs( _changeProcessorState, errorMessage ) );
        }

        /// <summary>
        /// Runs on the change loop's thread and holds it until done, including the blocking waits
        /// on service tasks and on the final publish. Faces are handled one at a time, each in its
        /// own database scope, and every branch records what it touched in one shared change
        /// tracker. The first non-empty field decides the branch: Suspect, then Cluster, then
        /// Subject; a face with none of them is detached from its person.
        /// </summary>
        private void ProcessRecognizedFaces( RecognizedFace[] faces )
        {
            Logger.Debug( "Processing {count} recognized faces...", faces.Length );

            // Any exception ends processing for the remaining faces and skips the publish below,
            // because the whole loop sits inside this try; the exception is logged and not
            // rethrown.
            try
            {
                // Resolved once per batch, so every face adds to the same tracker that is
                // published at the end.
                IEntityChangeTracker changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>( );

                int skippedFacesCount = 0;

                // The count restarts from zero and is raised again below for each suspect that
                // needs a new person.
                if ( faces.Length != 0 ) // Trigger event for GUI to update the Live PPL count...
                {
                    _licenseManagerService.PeopleInCache = 0;
                }

                foreach ( RecognizedFace face in faces )
                {
                    Logger.Debug( "Updating recognized face {faceId}", face.FaceId );
                    Face faceModel = null;

                    // SaveChanges runs per face inside this scope, so earlier faces are already
                    // written when a later one throws.
                    using ( var applicationDbContextScope = DbContextScopeFactory.Create( ) )
                    {
                        bool shouldSaveChanges = true;
                        bool hasModified = false;

                        // Faces are matched by the backend's external ID, not by the local primary
                        // key.
                        faceModel = _faceService.GetFaceWithExternalId( face.FaceId );

                        // continue leaves the using block, so the scope is disposed without
                        // SaveChanges and the face is not counted as skipped.
                        if ( faceModel == null )
                        {
                            Logger.Warn( "Ignoring face {0} because no such face exists", face.FaceId );
                            continue;
                        }

                        // A suspect never links the face to the person directly: this branch
                        // replaces the face's suggestion and may release it from an unidentified
                        // cluster person.
                        if ( !string.IsNullOrEmpty( face.Suspect ) )
                        {
                            Logger.Debug( "Face {faceId} is suspect {suspect}...", face.FaceId, face.Suspect );

                            bool alreadySuggested = false;
                            Person personToUpdate = null;

                            if ( faceModel.Suggestion != null )
                            {
                                personToUpdate = _peopleService.Find( faceModel.Suggestion.PersonId );

                                // Names are compared lower-cased, so a suggestion for "Ab" matches
                                // suspect "ab"; the face is then left alone and counted as
                                // skipped.
                                if ( personToUpdate != null && !string.IsNullOrEmpty( personToUpdate.Name ) && personToUpdate.Name.ToLower( ) == face.Suspect.ToLower( ) )
                                {
                                    Logger.Info( "The suspect {suspect} is already suggested and nothing needs to be changed.", face.Suspect );

                                    alreadySuggested = true;

                                    shouldSaveChanges = false;
                                }
                            }

                            if ( !alreadySuggested )
                            {
                                personToUpdate = _peopleService.GetPersonWithName( face.Suspect );

                                bool newPersonCreated = false;

                                // An unknown suspect name creates an identified person from the
                                // face's thumbnail, which needs ThumbnailId to have a value; the
                                // live people count rises by one for each such person.
                                if ( personToUpdate == null )
                                {
                                    Logger.Warn( "The suspect {1} doesn't exist and needs to be created (with status of Not Verified)" );

                                    _licenseManagerService.PeopleInCache++;
                                    personToUpdate = _peopleService.CreateNewIdentifiedPerson( face.Suspect, faceModel.ThumbnailId.Value );
                                    _peopleService.Add( personToUpdate );

                                    changeTracker.AddNewPerson( personToUpdate );

                                    newPersonCreated = true;
                                }

                                // If the face currently has a suggestion it needs to be removed
                                Suggestion suggestion = null;

                                if ( faceModel.Suggestion != null )
                                {
                                    suggestion = faceModel.Suggestion;
                                }

                                // The face is currently associated with a person that does not match the suspect (if there is no change nothing needs to be done!) so that association needs to be removed.
                                if ( !faceModel.Deleted )
                                {
                                    // Only a face that is not deleted and belongs to an
                                    // unidentified person is released here; if its person is
                                    // identified or not found, it keeps that person and
                                    // hasModified stays false.
                                    if ( faceModel.PersonId != null )
                                    {
                                        Person currentAssociatedPerson = _peopleService.Find( faceModel.PersonId );

                                        if ( currentAssociatedPerson?.IdentificationStatus == PersonIdentificationStatus.NotIdentified )
                                        {
                                            changeTracker.AddModifiedPerson( faceModel.Person );
                                            changeTracker.AddOrphanedPersonId( faceModel.PersonId.Value );

                                            // Every other face of the released person is marked
                                            // modified, since that person loses a member; .Result
                                            // blocks until the service returns them.
                                            ICollection<Face> personFaces = _faceService.GetFacesByPerson( currentAssociatedPerson.Id ).Result;

                                            foreach ( Face personFace in personFaces.Where( f => f.Id != faceModel.Id ) )
                                            {
                                                changeTracker.AddModifiedFace( personFace );
                                            }

                                            // The link is cleared only when the face sits in a
                                            // different person than the suspect's; a face already
                                            // in the suspect's person keeps it.
                                            if ( faceModel.PersonId != personToUpdate.Id )
                                            {
                                                faceModel.PersonId = null;
                                                faceModel.SuggestionCandidate = false;
                                                changeTracker.AddModifiedFace( faceModel );
                                            }

                                            hasModified = true;
                                        }
                                    }
                                    else
                                    {
                                        // A face with no person counts as modified, so it can
                                        // receive a suggestion below.
                                        hasModified = true;
                                    }
                                }

                                // Decides whether a new suggestion is made. Example: a face in
                                // unidentified person 3, with no suggestion, and a suspect
                                // matching existing person 9. Person 3 is released, the face loses
                                // its PersonId and hasModified is true. modifyTheFace therefore
                                // becomes true, and a suggestion to person 9 follows.
                                bool modifyTheFace = false;

                                // If the current suggestion matches the current association it doesn't need to be changed, otherwise the suggestion needs to be removed...
                                if ( suggestion != null )
                                {
                                    // A suggestion for another person is deleted and that person
                                    // is reported as modified; a suggestion that already points to
                                    // the suspect's person is kept, no new one is made, yet the
                                    // face is still saved.
                                    if ( personToUpdate == null || suggestion.PersonId != personToUpdate.Id )
                                    {
                                        Person personToUpdateWithSuggestionToDelete = _peopleService.Find( suggestion.PersonId );
                                        changeTracker.AddModifiedPerson( personToUpdateWithSuggestionToDelete );
                                        changeTracker.AddOrphanedPersonId( personToUpdateWithSuggestionToDelete.Id );

                                        _suggestionService.Delete( suggestion );
                                        changeTracker.DeleteSuggestion( suggestion );

                                        modifyTheFace = true;
                                    }
                                }
                                else
                                {
                                    // Without an old suggestion, the face is skipped and counted
                                    // when it is deleted, or when it stayed with its identified
                                    // person and no new person was made.
                                    if ( !faceModel.Deleted && ( hasModified || newPersonCreated ) )
                                    {
                                        modifyTheFace = true;
                                    }
                                    else
                                    {
                                        shouldSaveChanges = false;
                                    }
                                }

                                if ( modifyTheFace )
                                {
                                    // does this person already have a face from the image associated?
                                    ICollection<Face> personFaces = _faceService.GetFacesOfPersonByImage( personToUpdate.Id, faceModel.NordetiaImageId ).Result;

                                    // A suggestion is added only if the person has no face on this
                                    // image yet; otherwise nothing new is made, though the face is
                                    // still saved.
                                    if ( personFaces.Count( ) == 0 )
                                    {
                                        // A face without an image gets image ID 0 through
                                        // GetValueOrDefault.
                                        suggestion = new Suggestion { Face = faceModel, Person = personToUpdate, NordetiaImageId = faceModel.NordetiaImageId.GetValueOrDefault( ), CreateDate = DateTime.Now };
                                        _suggestionService.Add( suggestion );

                                        changeTracker.AddNewSuggestion( suggestion );

                                        // A newly created person is already tracked as new, so it
                                        // is not also marked modified.
                                        if ( !newPersonCreated )
                                        {
                                            changeTracker.AddModifiedPerson( personToUpdate );
                                        }
                                    }
                                }
                            }
                        }
                        else if ( !string.IsNullOrEmpty( face.Cluster ) ) // Cluster.
                        {
                            Logger.Debug( "Changing face {faceId} to match cluster {cluster} ...", face.FaceId, face.Cluster );

                            // Set when a suggestion is removed, which means the face changed and
                            // must be saved even if it keeps its person.
                            bool associationAdded = false;

                            // Remove any suggestions
                            if ( faceModel.Suggestion != null )
                            {
                                Person suggestedPerson = _peopleService.Find( faceModel.Suggestion.PersonId );
                                changeTracker.AddModifiedPerson( suggestedPerson );
                                changeTracker.AddOrphanedPersonId( suggestedPerson.Id );

                                _suggestionService.Delete( faceModel.Suggestion );
                                changeTracker.DeleteSuggestion( faceModel.Suggestion );

                                associationAdded = true;
                            }

                            bool alreadyAssociated = false;

                            if ( faceModel.Person != null )
                            {
                                // A face in an identified person stays there whatever the cluster
                                // says; only a face in an unidentified person of another cluster
                                // is moved.
                                if ( faceModel.Person.ExternalClusterId == face.Cluster || faceModel.Person.IdentificationStatus == PersonIdentificationStatus.Identified )
                                {
                                    alreadyAssociated = true;

                                    if ( !associationAdded )
                                    {
                                        shouldSaveChanges = false;
                                    }
                                }
                                else
                                {
                                    // The current person is reported as losing this face;
                                    // PersonId.Value assumes that the Person navigation and its ID
                                    // are set together.
                                    changeTracker.AddModifiedPerson( faceModel.Person );
                                    changeTracker.AddOrphanedPersonId( faceModel.PersonId.Value );
                                }
                            }

                            if ( !alreadyAssociated )
                            {
                                // Reuses the person that already holds this cluster, or creates an
                                // unidentified one.
                                Person person = _peopleService.GetPersonWithCluster( face.Cluster );

                                if ( person == null )
                                {
                                    Logger.Debug( "Creating new person for cluster {cluster}...", face.Cluster );

                                    person = _peopleService.CreateNewUnidentifiedPerson( face.Cluster );

                                    _peopleService.Add( person );
                                    changeTracker.AddNewPerson( person );
                                }
                                else
                                {
                                    // All faces of an existing cluster person are marked modified,
                                    // since the person gains a face.
                                    changeTracker.AddModifiedPerson( person );

                                    foreach ( Face f in person.Faces )
                                    {
                                        changeTracker.AddModifiedFace( f );
                                    }
                                }

                                // Adding the face to the person's Faces collection is what moves
                                // it; PersonId is not set by hand here.
                                person.Faces.Add( faceModel );
                            }
                        }
                        else if ( !string.IsNullOrEmpty( face.Subject ) ) // Subject.
                        {
                            Logger.Debug( "Changing face {faceId} to match subject {subject} ...", faceModel.Id, face.Subject );

                            // associationChanged records a removed suggestion, and
                            // currentPersonNameMatchesSubject records that the face already sits
                            // in a person with the subject's name.
                            bool associationChanged = false;
                            bool currentPersonNameMatchesSubject = false;

                            if ( faceModel.Suggestion != null )
                            {
                                Logger.Debug( "Associated with a suggestion..." );

                                Person suggestedPerson = _peopleService.Find( faceModel.Suggestion.PersonId );

                                if ( suggestedPerson != null )
                                {
                                    changeTracker.AddModifiedPerson( suggestedPerson );
                                    changeTracker.AddOrphanedPersonId( suggestedPerson.Id );
                                }

                                _suggestionService.Delete( faceModel.Suggestion );
                                changeTracker.DeleteSuggestion( faceModel.Suggestion );

                                associationChanged = true;
                            }

                            // Lower-cased comparison again: a face whose person already has the
                            // subject's name keeps that person and is saved only if a suggestion
                            // was removed.
                            if ( faceModel.Person != null && !string.IsNullOrEmpty( faceModel.Person.Name ) && faceModel.Person.Name.ToLower( ) == face.Subject.ToLower( ) )
                            {
                                Logger.Debug( "Cluster {cluster} is already named {subject} and nothing needs to change. ({personId})", faceModel.Id, face.Subject, faceModel.Person.Id );
                                currentPersonNameMatchesSubject = true;

                                if ( !associationChanged )
                                {
                                    shouldSaveChanges = false;
                                }
                            }

                            if ( !currentPersonNameMatchesSubject )
                            {
                                // The person is looked up by name, so the face joins an existing
                                // person with that name or a new identified person made from its
                                // thumbnail.
                                Person personWithName = _peopleService.GetPersonWithName( face.Subject );

                                // Only remove the association if it doesn't match the new cluster
                                if ( faceModel.Person != null )
                                {
                                    // The old person is reported as losing the face; the face
                                    // itself leaves that person when it is added to the new
                                    // person's Faces below.
                                    Logger.Warn( "Cluster {clusterId} is currently associated with person {personName} ({personId}). Association needs to be removed...", faceModel.Id, faceModel.Person.Name, faceModel.Person.Id );

                                    changeTracker.AddModifiedPerson( faceModel.Person );
                                    changeTracker.AddOrphanedPersonId( faceModel.PersonId.Value );
                                }

                                if ( personWithName == null )
                                {
                                    Logger.Debug( "Creating new identified person {name}...", face.Subject );

                                    personWithName = _peopleService.CreateNewIdentifiedPerson( face.Subject, faceModel.ThumbnailId.Value );
                                    personWithName.Faces.Add( faceModel );

                                    _peopleService.Add( personWithName );

                                    changeTracker.AddNewPerson( personWithName );
                                }
                                else // associate with the existing person name
                                {
                                    personWithName.Faces.Add( faceModel );

                                    changeTracker.AddModifiedPerson( personWithName );
                                }

                                // Reassignment marks the image's face-region metadata dirty, but
                                // only when the face has an image.
                                if ( faceModel.NordetiaImageId != null )
                                {
                                    changeTracker.AddImageWithDirtyMetadata( faceModel.NordetiaImageId.Value, MetadataSections.FaceRegions );
                                }
                            }
                        }
                        else
                        {
                            Logger.Debug( "Dissociating face from person..." ); // Or do nothing because the face is Unknown and isn't currently associated with anyone...

                            // Reached when the recognized face has no suspect, cluster or subject:
                            // any suggestion is deleted and a linked face is released from its
                            // person.
                            if ( faceModel.Suggestion != null )
                            {
                                _suggestionService.Delete( faceModel.Suggestion );
                                changeTracker.DeleteSuggestion( faceModel.Suggestion );
                            }

                            if ( faceModel.PersonId != null )
                            {
                                changeTracker.AddModifiedPerson( faceModel.Person );
                                changeTracker.AddOrphanedPersonId( faceModel.PersonId.Value );

                                // shouldSaveChanges stays true in this branch, so the face is
                                // always updated and never counted as skipped, even when it had no
                                // suggestion and no person.
                                faceModel.PersonId = null;
                                faceModel.SuggestionCandidate = false;

                                if ( faceModel.NordetiaImageId != null )
                                {
                                    changeTracker.AddImageWithDirtyMetadata( faceModel.NordetiaImageId.Value, MetadataSections.FaceRegions );
                                }
                            }
                        }

                        // Only saved faces are reported to the tracker as modified; skipped ones
                        // are only counted for the summary log.
                        if ( shouldSaveChanges )
                        {
                            changeTracker.AddModifiedFace( faceModel );
                            _faceService.Update( faceModel );
                        }
                        else
                        {
                            skippedFacesCount++;
                        }

                        // Runs for skipped faces too, and the people-count constraint is rechecked
                        // after each face rather than once per batch.
                        applicationDbContextScope.SaveChanges( );

                        if ( _licenseManagerService.HasPeopleCountConstraint( ) )
                        {
                            _licenseManagerService.UpdatePeopleCountConstraint( );
                        }
                    }
                }

                // Publishes once for the whole batch and blocks the loop until the publish task
                // completes.
                changeTracker.PublishChangesToDataProvider( ).Wait( );

                // Example: 3 skipped out of 12 faces gives 3 / 12 × 100 = 25%.
                if ( faces.Length != 0 && skippedFacesCount > 0 )
                {
                    Logger.Debug( "Skipped {skipped} out of {total} faces ({percentage}%) because no change was needed...", faces.Length, skippedFacesCount, ( (double)skippedFacesCount / (double)faces.Length ) * 100 );
                }
            }
            catch ( Exception e )
            {
                Logger.Error( e, "An exception occurred in ProcessRecognizedFaces..." );
            }
        }

        /// <summary>
        /// Owns the single background loop. The Add methods fill two queues under _syncLock and
        /// signal _fileMonitoringEvent. The loop drains the queues, waits on the API for recognized
        /// faces, drops those already handled and passes the rest to the service, whose
        /// UpdateChangeProcessorState receives every state update.
        /// </summary>
        private class ChangeProcessor
        {
            #region Class Members

            private static readonly NLog.ILogger Logger = LogManager.GetCurrentClassLogger( );

            private FaceRecognitionService _faceRecognitionService;

            /// <summary>
            /// Auto-reset, so several Set calls made while the loop is busy collapse into one
            /// wake-up.
            /// </summary>
            private AutoResetEvent _fileMonitoringEvent;
            /// <summary>
            /// Reset before each API wait and set when that wait returns.
            /// </summary>
            private AutoResetEvent _recognizedFaceWaitEvent;

            /// <summary>
            /// Filled by the Add methods and drained by the loop; both lists are touched only under
            /// _syncLock.
            /// </summary>
            List<string> _faceIds;
            List<string> _suspects;
            /// <summary>
            /// Face IDs already passed to ProcessRecognizedFaces. It is replaced by a new empty set
            /// whenever an Add call finds both queues empty, so duplicates are filtered only since
            /// the last replacement. The first Add creates it before the loop can reach
            /// ManageRecognizedFaces.
            /// </summary>
            HashSet<string> _handledFaceIds;
            object _syncLock = new object( );

            /// <summary>
            /// Whether cancellation has been requested for this monitor.
            /// </summary>
            private bool _cancel = false;

            /// <summary>
            /// Task running the change monitor loop.
            /// </summary>
            private Task _faceMonitorTask;

            /// <summary>
            /// Whether the monitor is currently waiting for and processing recognized faces.
            /// </summary>
            private bool _isWaitingForrecognizedFaces;

            #endregion

            #region Constructors

            /// <summary>
            /// Starts the loop only after every field it reads has been set.
            /// </summary>
            public ChangeProcessor( FaceRecognitionService faceRecognitionService )
            {
                _faceRecognitionService = faceRecognitionService;

                _fileMonitoringEvent = new AutoResetEvent( false );
                _recognizedFaceWaitEvent = new AutoResetEvent( false );

                _faceIds = new List<string>( );
                _suspects = new List<string>( );

                _faceMonitorTask = Task.Run( async ( ) => await MonitorRecognizedFacesAsync( ) );
            }

            #endregion

            #region Class Methods

            /// <summary>
            /// True from the start of a pass until its finally block, including the whole API wait.
            /// </summary>
            public bool GetIsWorking( )
            {
                return _isWaitingForrecognizedFaces;
            }

            public void AddSuspects( string[] suspects )
            {
                lock ( _syncLock )
                {
                    // Empty queues mean the loop has drained the last batch, so a new handled set
                    // begins; an Add arriving during the API wait therefore replaces the set that
                    // the wait's results are checked against.
                    if ( !_faceIds.Any( ) && !_suspects.Any( ) )
                    {
                        _handledFaceIds = new HashSet<string>( );
                    }

                    _suspects.AddRange( suspects );
                }

                // Set after the lock is released, so the loop can take the lock as soon as it
                // wakes.
                _fileMonitoringEvent.Set( );
            }

            public void AddFaceIds( string[] faceIds )
            {
                lock ( _syncLock )
                {
                    if ( !_faceIds.Any( ) && !_suspects.Any( ) )
                    {
                        _handledFaceIds = new HashSet<string>( );
                    }

                    _faceIds.AddRange( faceIds );
                }

                _fileMonitoringEvent.Set( );
            }

            /// <summary>
            /// If the loop is in the API wait or still processing, it sees _cancel only at its next
            /// wake-up. This call can then return after five seconds with a warning. The signal
            /// stays set until the loop consumes it, so the loop still exits once its pass ends.
            /// </summary>
            public void Stop( )
            {
                Logger.Debug( "Stopping change processor monitor..." );

                _cancel = true;
                _fileMonitoringEvent.Set( ); // "Release" the events so that the monitor can "cancel"...

                bool finishedInTime = _faceMonitorTask.Wait( 5 * 1000 );

                if ( !finishedInTime )
                {
                    Logger.Warn( "Change processor monitor stopped (TIMEOUT)..." );
                }
            }

            /// <summary>
            /// Runs the wait on the thread pool; an exception from it reaches the loop's await and
            /// puts the service in the Error state.
            /// </summary>
            private Task<RecognizedFace[]> GetRecognizedFacesAsync( )
            {
                Task<RecognizedFace[]> getRecognizedFacesTask = Task.Run<RecognizedFace[]>( WaitForChangesAsync );

                return getRecognizedFacesTask;
            }

            /// <summary>
            /// Filtering and recording happen together under the lock, so each face ID is passed on
            /// at most once per handled set.
            /// </summary>
            private void ManageRecognizedFaces( RecognizedFace[] recognizedFaces )
            {
                try
                {
                    // A null result from the API returns early, and finally still reports Idle.
                    if ( recognizedFaces == null ) return;

                    List<RecognizedFace> recognizedFacesToProcess = new List<RecognizedFace>( );

                    lock ( _syncLock )
                    {
                        foreach ( RecognizedFace recognizedFace in recognizedFaces )
                        {
                            if ( !_handledFaceIds.Contains( recognizedFace.FaceId ) )
                            {
                                _handledFaceIds.Add( recognizedFace.FaceId );
                                recognizedFacesToProcess.Add( recognizedFace );
                            }
                        }
                    }

                    if ( recognizedFacesToProcess.Any( ) )
                    {
                        _faceRecognitionService.ProcessRecognizedFaces( recognizedFacesToProcess.ToArray( ) );
                    }
                }
                finally
                {
                    _faceRecognitionService.UpdateChangeProcessorState( FaceRecognitionChangeProcessorState.Idle );
                }
            }

            /// <summary>
            /// Passes the fixed argument 7200 to the API wait and returns the result as is, null
            /// included, which is logged with no count. Errors are logged and rethrown to the loop.
            /// </summary>
            private async Task<RecognizedFace[]> WaitForChangesAsync( )
            {
                RecognizedFace[] recognizedFaces = null;

                try
                {
                    Logger.Debug( "(START) WaitForChanges Task..." );

                    recognizedFaces = await _faceRecognitionService._faceRecognitionApi.WaitForChanges( 7200 );
                    Logger.Debug( "Recognized faces nr (C#): {count}", recognizedFaces?.Length );

                    _recognizedFaceWaitEvent.Set( );
                }
                catch ( Exception e )
                {
                    Logger.Error( e, "An exception occurred while waiting for changes..." );
                    throw;
                }

                return recognizedFaces;
            }

            /// <summary>
            /// Each pass waits for the event and stops if cancelled. Otherwise it drains the
            /// queues, reports Working, waits on the API and processes the result. It then reports
            /// Idle, or Error with the exception message.
            /// </summary>
            private async Task MonitorRecognizedFacesAsync( )
            {
                Logger.Debug( "(START) DeepStack Change Monitor Task..." );

                while ( true )
                {
                    Logger.Debug( "(BACK) DeepStack Change Monitor Task..." );

                    // WaitOne with no timeout only returns true, so every wake-up that is not a
                    // cancel runs a pass.
                    bool detectedChange = _fileMonitoringEvent.WaitOne( );

                    if ( _cancel ) // The event might have been released because we are cancelling...
                    {
                        Logger.Debug( "Cancelling recognized faces Monitor Task..." );
                        break;
                    }

                    if ( detectedChange )
                    {
                        Logger.Debug( "Change detected, processing recognized faces..." );

                        _isWaitingForrecognizedFaces = true;

                        try
                        {
                            string[] faceIds = null;
                            string[] suspects = null;
                            RecognizedFace[] recognizedFaces = null;

                            // The queues are emptied under the lock; Add calls made during the
                            // rest of this pass start a new handled set and set the event again
                            // for one more pass.
                            lock ( _syncLock )
                            {
                                faceIds = _faceIds.ToArray( );
                                suspects = _suspects.ToArray( );

                                _faceIds.Clear( );
                                _suspects.Clear( );
                            }

                            Logger.Debug( "Face IDs: {faceIdsCount}, Suspects: {suspectsCount}...", suspects.Length, faceIds.Length );

                            _recognizedFaceWaitEvent.Reset( );

                            // Working stays set through the whole API wait.
                            _faceRecognitionService.UpdateChangeProcessorState( FaceRecognitionChangeProcessorState.Working );

                            // Query the DS API...
                            recognizedFaces = await GetRecognizedFacesAsync( );

                            ManageRecognizedFaces( recognizedFaces );

                            _faceRecognitionService.UpdateChangeProcessorState( FaceRecognitionChangeProcessorState.Idle );
                        }
                        catch ( Exception e )
                        {
                            Logger.Error( e, "An exception occurred while trying to process recognized faces..." );

                            // After an error the loop keeps running and waits for the next signal.
                            _faceRecognitionService.UpdateChangeProcessorState( FaceRecognitionChangeProcessorState.Error, e.Message );
                        }
                        finally
                        {
                            // Cleared in finally, so GetIsWorking returns false after failed
                            // passes too.
                            _isWaitingForrecognizedFaces = false;
                        }
                    }
                }

                Logger.Debug( "Recognized faces monitor task terminating..." );
            }

            #endregion
        }

        #endregion
    }
}
