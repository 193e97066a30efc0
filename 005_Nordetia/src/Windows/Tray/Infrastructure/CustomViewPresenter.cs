/*
 * Wraps MvvmCross's multi-region WPF presenter around the given content control. It keeps a
 * reference to that control and passes presentation hints straight to the base presenter.
 */
namespace Nordetia.Windows.Tray.Infrastructure {
    using MvvmCross.ViewModels;

    using System.Threading.Tasks;

    using System.Windows;
    using System.Windows.Controls;

    public class CustomViewPresenter: MvxMultiRegionWpfViewPresenter {
        private readonly ContentControl _contentControl;
        public CustomViewPresenter(ContentControl contentControl): base(contentControl) {
            _contentControl = contentControl;
        }

        public override Task<bool> ChangePresentation(MvxPresentationHint hint) {
            return base.ChangePresentation(hint);
        }
    }
}
