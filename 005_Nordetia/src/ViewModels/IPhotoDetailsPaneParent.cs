/*
 * Parent callback to show the current selection in the photo viewer.
 */
namespace Nordetia.ViewModels
{
    public interface IPhotoDetailsPaneParent
    {
        void DisplaySelectedInPhotoViewer();
    }
}
