/*
 * Base for face gallery view models. The constructor fills a protected field with an empty
 * observable collection of face items, which bindings read through Faces and subclasses can fill
 * or replace.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Windows.Forms;
using Telerik.Windows.Data;
using Nordetia.Enums;

namespace Nordetia.ViewModels
{
    public abstract class FaceGalleryBaseViewModel : MvxViewModel
    {
        protected MvxObservableCollection<CommonFaceItemViewModel> faces;
        public MvxObservableCollection<CommonFaceItemViewModel> Faces => faces;

        public FaceGalleryBaseViewModel() : base()
        {
            this.faces = new MvxObservableCollection<CommonFaceItemViewModel>();
        }
    }
}
