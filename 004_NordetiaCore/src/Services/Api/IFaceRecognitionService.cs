using System;
using System.Threading.Tasks;
using Nordetia.Core.Services;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// State of the background processor that applies face changes from the API. Each change is
    /// announced through ChangeProcessorStateChanged.
    /// </summary>
    public enum FaceRecognitionChangeProcessorState
    {
        Idle,
        Working,
        Error
    }

    /// <summary>
    /// Defines the face recognition service, which will manage change synchronization with api
    /// (detected faces and external faces) and monitor for changes from the API.
    /// </summary>
    public interface IFaceRecognitionService
    {
        /// <summary>
        /// Raised when ChangeProcessorState moves between Idle, Working and Error.
        /// </summary>
        event EventHandler<FaceRecognitionChangeProcessorStateArgs> ChangeProcessorStateChanged;

        FaceRecognitionChangeProcessorState ChangeProcessorState
        {
            get;
        }

        /// <summary>
        /// Most operations below mirror IFaceRecognitionApi. SetSubject and RenameSubject take no
        /// deleteEmpty flag, and GetFaces, WaitForChanges and the threshold calls are absent. The
        /// suspect and face id monitoring methods exist only here. This Initialize is synchronous
        /// and takes no URL or key.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Adds metadata info for faces which are not represented in the face recognition database.
        /// </summary>
        /// <param name="faceIds">ID of the face to add to the side recognition database.</param>
        Task AddFaces(string[] faceIds);

        /// <summary>
        /// Adds metadata info for faces which are not represented in the face recognition database.
        /// </summary>
        /// <param name="faceIds">ID of the face to add to the side recognition database.</param>
        /// <param name="subject">The subject to assign to the face (optional)</param>
        Task AddFaces(string[] faceIds, string subject);

        /// <summary>
        /// Deletes references to faces
        /// </summary>
        /// <param name="faceIds">IDs of the faces to delete.</param>
        Task DeleteFaces(string[] faceIds);

        /// <summary>
        /// Sets the subjects of the faces specified. Can be used to specify the subject for any face, including
        /// a Suspect or Unidentified face. It can only be applied to faces which are actually PART of the face recognition database.
        /// Use AddFaces or RejectSuspect to add faces to the database that are not part of it already.
        /// </summary>
        /// <param name="faceIds">The faces to update.</param>
        /// <param name="subject">The new subject name to assign to all of the faces.</param>
        Task SetSubject(string[] faceIds, string subject);

        /// <summary>
        /// Removes any faces which have
        /// </summary>
        /// <param name="subjects">List of subject names to remove</param>
        Task DeleteSubjects(string[] subjects);

        /// <summary>
        /// Removes the subject from a set of existing faces. This essentially moves the faces back into the 'Suspect'
        /// </summary>
        /// <param name="faceIds">IDs of the faces to be moved to suspect group if they aren't already in it.</param>
        Task ResetSubject(string[] faceIds);

        /// <summary>
        /// Changes the name of 'sourceSubject' to 'destSubject' for all associated faces.
        /// All faces in the db with a subject will be updated (canonical and non-cokonical matches).
        /// When canonical is true, the name is cached in the server for future matching.
        /// </summary>
        /// <param name="sourceSubject">The name to be replaced.</param>
        /// <param name="destinationSubject">The name to replace the existing name with.</param>
        Task RenameSubject(string sourceSubject, string destinationSubject);

        /// <summary>
        /// Adds the faces to the face recognition database that were in the suspect bucket and also
        /// sets the subject. This can be an existing subject or a new subject added to the database.
        /// </summary>
        /// <param name="subject">New name of the subject (or existing name to add to)</param>
        /// <param name="faceIds">List of faces to add (well long they have to be in the suspect bucket to be added, so there is some filtering)</param>
        Task RejectSuspect(string subject, string[] faceIds);

        /// <summary>
        /// Undoes the addition of suspect faces into the face recognition database. Essentially this
        /// just deletes them. 
        /// </summary>
        /// <param name="faceIds">List of original set of faces, some of which where added back to the suspect bucket</param>
        Task UndoRejectSuspect(string[] faceIds);

        /// <summary>
        /// Merges certain subjects into another subject, effectively move all faces from previous
        /// subjects into the definitive subject.
        /// </summary>
        /// <param name="fromSubjects">Subjects to be merged into the other</param>
        /// <param name="toSubject">The subject that subject into will be merged into</param>
        Task MergeSubjects(string[] fromSubjects, string toSubject);

        /// <summary>
        /// Determins if changes to the given faces (which are not part of the face recognition database)
        /// should be monitored for changes on the external face recognition api. This call
        /// is used for external faces kept not similtaneously maintained. For instance, during Face Detection,
        /// which usually occurs while the daemon is running in the background, the system would like
        /// to obtain information about matches for suspect faces. This method is used to put those faces
        /// on the radar of the change processor.
        /// </summary>
        /// <param name="suspects">Cluster IDs of the suspects to watch, not face ids. Faces will be looked up by cluster.</param>
        void MonitorForSuspectChanges(string[] suspects);

        /// <summary>
        /// Same as MonitorForSuspectChanges, but the cluster/face ID will be passed explicitly
        /// </summary>
        void MonitorForFaceIdChanges(string[] faceIds);

        /// <summary>
        /// Counterpart of Initialize. It returns no task, so callers cannot await its completion.
        /// </summary>
        void Shutdown();
    }
}
