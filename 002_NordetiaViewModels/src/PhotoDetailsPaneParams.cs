/*
 * Carries an image and its file path as values set once in the constructor.
 */
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
  public class PhotoDetailsPaneParams
  {
    public NordetiaImage Image { get; private set; }

    public string FilePath { get; private set; }

    public PhotoDetailsPaneParams(NordetiaImage image, string filePath)
    {
      Image = image;
      FilePath = filePath;
    }

  }
}
