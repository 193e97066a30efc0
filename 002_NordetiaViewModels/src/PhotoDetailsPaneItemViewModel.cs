/*
 * Holds one listed image together with a full file path and its ImageFile record; the details pane
 * creates one for each image it lists.
 */
using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels;

public class PhotoDetailsPaneItemViewModel
{
    public NordetiaImage NordetiaImage { get; private set; }
    public string FilePath { get; private set; }
    public ImageFile ImageFile { get; private set; }

    public PhotoDetailsPaneItemViewModel(NordetiaImage nordetiaImage, string filePath, ImageFile imageFile)
    {
        NordetiaImage = nordetiaImage;
        FilePath = filePath;
        ImageFile = imageFile;
    }
}
