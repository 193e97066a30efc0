/*
 * Face-list item that acts as an add button: it takes its thumbnail size from the settings and
 * runs the supplied command when Add is invoked.
 */
using System.Windows.Input;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class CommonAddFaceItemViewModel : CommonFaceItemViewModel
    {
        private ICommand addCommand;

        public int FaceThumbnailSizeW { get; set; }
        public int FaceThumbnailSizeH { get; set; }

        private ISettingsService settingsService { get; } = Mvx.IoCProvider.Resolve<ISettingsService>();

        public CommonAddFaceItemViewModel(ICommand addCommand) : base(null)
        {
            this.addCommand = addCommand;
            FaceThumbnailSizeW = settingsService.GetSettings().FaceThumbnailWidthSetting;
            // Height is width plus half of it with integer division, e.g. width 100 gives 150 and
            // width 101 gives 151.
            FaceThumbnailSizeH =  FaceThumbnailSizeW + (FaceThumbnailSizeW / 2);
        }


        protected override void Add()
        {
            // Runs with a null parameter; a null command does nothing.
            addCommand?.Execute(null);
        }

    }
}
