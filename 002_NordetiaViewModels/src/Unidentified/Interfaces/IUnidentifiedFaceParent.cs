using System.Net.Http.Headers;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Unidentified.Interfaces {
    /// <summary>
    /// Host for unidentified face items. Each call receives the face that was acted on, and the
    /// host applies it to its current selection where relevant.
    /// </summary>
    public interface IUnidentifiedFaceParent {

        /// <summary>
        /// Old face recognition toggle feature.
        /// </summary>
        void ReassignSelectedFaces(UnidentifiedFaceViewModel faceViewModel);
        
        /// <summary>
        /// Standard click/touch behavior that replaces any active selection.
        /// </summary>
        void ReplaceSelections(UnidentifiedFaceViewModel faceViewModel);

        /// <summary>
        /// Shift click to range select.
        /// </summary>
        void ShiftRangeSelect(UnidentifiedFaceViewModel faceViewModel);

        /// <summary>
        /// Ctrl click to append to active selection, or remove if already selected.
        /// </summary>
        void ToggleSelection(UnidentifiedFaceViewModel faceViewModel);

        /// <summary>
        /// Removes the given face or the active selection, as the host decides.
        /// </summary>
        void DeleteFaces(UnidentifiedFaceViewModel faceViewModel);

        void SaveFacesForLater(UnidentifiedFaceViewModel faceViewModel);

        void OpenSelectedInPhotoViewer(UnidentifiedFaceViewModel faceViewModel);

        /// <summary>
        /// Rebuilds thumbnails for the given face asynchronously.
        /// </summary>
        Task RegenerateFaceThumbnails(UnidentifiedFaceViewModel faceViewModel);
        
        /// <summary>
        /// Carries out the actions the user has queued for the faces and completes when all are
        /// done.
        /// </summary>
        Task CommitIntendedActions();
    }
}
