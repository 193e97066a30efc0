/*
 * Base for gallery view models: one observable face list that subclasses fill through the
 * protected field and views bind to through Faces.
 */
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    public abstract class FaceGalleryBaseViewModel : MvxViewModel
    {
        protected MvxObservableCollection<CommonFaceItemViewModel> faces = new MvxObservableCollection<CommonFaceItemViewModel>();
        public MvxObservableCollection<CommonFaceItemViewModel> Faces => faces;
    }
}
