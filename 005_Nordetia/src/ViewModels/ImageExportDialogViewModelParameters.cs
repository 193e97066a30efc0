/*
 * Carries the image ids handed to the image export dialog.
 */
namespace Nordetia.ViewModels
{
    public class ImageExportDialogViewModelParameters
    {
        public long[] ImageIds { get; set; }
    }
}
