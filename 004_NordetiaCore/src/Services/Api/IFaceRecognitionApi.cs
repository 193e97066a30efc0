using System.Threading.Tasks;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Defines the face recognition API interface which the client communications with to perform operations
    /// related to face recognition.
    /// </summary>
    public interface IFaceRecognitionApi
    {
        /// <summary>
        /// Initialize the API, but loading the API key and setting the service URL.
        /// </summary>
        /// <param name="apiUrl">URL of the API to use for metadata (e.g. localhost:30159)</param>
        /// <param name="userId">Id for API key (e.g. -1)</param>
        /// <param name="userKey">Key for API key (e.g. as passed to daemon via env)</param>
        Task<bool> Initialize(string apiUrl, string userId, string userKey);

        /// <summary>
        /// Closes any open streaming operations for WaitForChanges
        /// </summary>
        Task Close();

        /// <summary>
        /// Adds metadata info for faces which are not represented in the face recognition database.
        /// </summary>
        /// <param name="faceIds">List of face ids to add to the side recognition database.</param>
        /// <param name="subject">The subject to assign to the face (optional)</param>
        Task AddFaces(string[] faceIds, string subject);

        /// <summary>
        /// Removes the given faces from the recognition database. ResetSubject differs by keeping
        /// the faces and only clearing their subject, moving them back among suspects.
        /// DeleteSubjects works by subject name rather than by face id. UndoRejectSuspect also
        /// deletes faces, but only those added through RejectSuspect. SetSubject and RenameSubject
        /// take a deleteEmpty flag, true by default, which controls whether faces left without a
        /// subject are deleted as part of the change.
        /// </summary>
        Task DeleteFaces(string[] faceIds);

        /// <summary>
        /// Sets the subjects of the faces specified. Can be used to specify the subject for any face, including
        /// a Suspect or Unidentified face. It can only be applied to faces which are actually PART of the face recognition database.
        /// Use AddFaces or RejectSuspect to add faces to the database that are not part of it already.
        /// </summary>
        /// <param name="faceIds">The faces to be renamed to the new subject.</param>
        /// <param name="subject">The new subject name to assign to all of the faces.</param>
        /// <param name="deleteEmpty">whether to delete faces with no subject (not higher like 'subject' face). Default is true.</param>
        Task SetSubject(string[] faceIds, string subject, bool deleteEmpty = true);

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
        /// <param name="deleteEmpty">whether to delete faces with no subject (not higher like 'subject' face). Default is true.</param>
        Task RenameSubject(string sourceSubject, string destinationSubject, bool deleteEmpty = true);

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
        /// Gets all suspect and identified faces from the API.
        /// </summary>
        /// <param name="faceIds">Ids of faces to lookup. Data will be populated to match.</param>
        /// <param name="suspects">Suspects to look up, API will find and populate Ids of matching faces.</param>
        /// <param name="subjects">Subjects to look up, API will find and populate Ids of matching faces.</param>
        /// <param name="addMissingFaces">when true, if a face is not found by FaceId, it will be created</param>
        Task<RecognizedFace[]> GetFaces(string[] faceIds, string[] suspects = null, string[] subjects = null, bool addMissingFaces = true);

        /// <summary>
        /// Watches for changes to the server provided face data, timeout or -1 for unlimited wait (default)
        /// </summary>
        /// <param name="timeout">Time to wait for a result before returning an empty result (default with -1 for infinite timeout)</param>
        Task<RecognizedFace[]> WaitForChanges(int? timeout = null);

        /// <summary>
        /// Retrieves the threshold used to determine if a face is an exact match or a suspect 
        /// match from the face recognition api.
        /// </summary>
        Task<FaceRecognitionApiThreshold> GetThreshold();

        /// <summary>
        /// Overwrites the threshold used to determine if a face is an exact match or a suspect
        /// match with the provided value.
        /// </summary>
        /// <param name="threshold">The value between 0 and 1</param>
        Task<FaceRecognitionApiThreshold> SetThreshold(float? threshold);

        /// <summary>
        /// Returns counts of face templates grouped by algorithm version.
        /// Always reported at MAX_VERSION server-side.
        /// </summary>
        /// <param name="targetVersion">The current TARGET_VERSION used in comparison logic.</param>
        Task<FaceTemplateDistributionResponse> GetTemplateDistribution(int? targetVersion = null);
    }
}
