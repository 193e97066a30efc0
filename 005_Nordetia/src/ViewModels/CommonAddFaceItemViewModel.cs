/*
 * Provides the add-face placeholder item for a face list: it passes null to the base item and runs
 * a command supplied by its owner when an add is requested. Its thumbnail size comes from the face
 * thumbnail width setting.
 */
using System.Windows.Input;

namespace Nordetia.ViewModels
{
    public class CommonAddFaceItemViewModel : CommonFaceItemViewModel
    {
        private readonly ICommand _addCommand;
        public int FaceThumbnailSizeW { get; set; }
        public int FaceThumbnailSizeH { get; set; }

        private readonly Nordetia.Core.Services.Entities.ISettingsService _settingsService;

        public CommonAddFaceItemViewModel(ICommand addCommand) : base(null)
        {
            // The settings service comes from the MvvmCross IoC container, not from a constructor
            // parameter.
            _settingsService = MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Entities.ISettingsService>();
            _addCommand = addCommand;
            FaceThumbnailSizeW = this._settingsService.GetSettings().FaceThumbnailWidthSetting;
            // The height is one and a half times the width using integer division, so width 100
            // gives 150 and width 101 gives 151.
            FaceThumbnailSizeH = FaceThumbnailSizeW + (FaceThumbnailSizeW/2);
        }

        protected override void Add()
        {
            // Does nothing when no command was supplied.
            _addCommand?.Execute(null);
        }
    }
}
