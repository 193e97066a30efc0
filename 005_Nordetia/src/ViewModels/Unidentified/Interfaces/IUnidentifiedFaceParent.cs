/*
 * Parent callbacks for unidentified face view models: replace, shift-range or toggle selection,
 * reassign, delete or save faces for later, regenerate thumbnails asynchronously, and
 * asynchronously commit intended actions.
 */
using System.Threading.Tasks;

namespace Nordetia.ViewModels.Unidentified.Interfaces
{
    public interface IUnidentifiedFaceParent
    {
        void ReassignSelectedFaces(UnidentifiedFaceViewModel faceViewModel);
        void ReplaceSelections(UnidentifiedFaceViewModel faceViewModel);
        void ShiftRangeSelect(UnidentifiedFaceViewModel faceViewModel);
        void ToggleSelection(UnidentifiedFaceViewModel faceViewModel);
        void DeleteFaces(UnidentifiedFaceViewModel faceViewModel);
        void SaveFacesForLater(UnidentifiedFaceViewModel faceViewModel);
        Task RegenerateFaceThumbnails(UnidentifiedFaceViewModel faceViewModel);
        Task CommitIntendedActions();
    }
}
