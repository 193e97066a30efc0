/*
 * Pairs an image record with a file path in one object whose values are fixed at construction.
 */
namespace Nordetia.ViewModels
{
    public class PhotoDetailsPaneParams
    {
        public Nordetia.Repository.Models.NordetiaImage Image { get; private set; }
        public string FilePath { get; private set; }
        /// <summary>
        /// Stores both arguments as given, without null checks.
        /// </summary>
        public PhotoDetailsPaneParams(Nordetia.Repository.Models.NordetiaImage image, string filePath)
        {
            Image = image;
            FilePath = filePath;
        }
    }
}
