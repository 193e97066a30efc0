using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities.Interfaces
{
    /// <summary>
    /// Assigns faces to people in the recognition templates and removes templates.
    /// </summary>
    public interface IFaceTemplateService
    {
        Task<bool> SetSubjectForFaces(Face face, Person person);
        /// <summary>
        /// overrideLimit lets assignment go past a limit the implementation enforces.
        /// </summary>
        Task SetSubjectForFaces(TrackedFace[] faces, long personId, bool overrideLimit = false);
        /// <summary>
        /// With waitForRecognitionApi false the call may return before the recognition update
        /// completes.
        /// </summary>
        Task SetSubjectForFaces(TrackedFace[] faces, Person person, bool overrideLimit = false, bool waitForRecognitionApi = true);

        /// <summary>
        /// Removes recognition templates for the specified faces from the native recognition index.
        /// Fire-and-forget by default — the native call takes a write lock and would block the DECREASE
        /// loading-indicator message if awaited on the calling thread (typically the main/UI thread).
        /// </summary>
        Task RemoveRecognitionTemplatesAsync(string[] externalFaceIds, bool waitForRecognitionApi = false);

        Task<bool> SetSubjectForUpgradeFaceTemplate(Face[] personFaces, string personNewName=null);

        /// <summary>
        /// How many more of a person's faces can still serve as autosuggestion candidates.
        /// </summary>
        int GetRemainingAutoSuggestionCandidateCount(long personId);
    }
}
