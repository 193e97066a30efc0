using Nordetia.Core.Models;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// RemovedNordetiaImage carries an image that the operation took out, apart from the image it
    /// produced.
    /// </summary>
    public class ImageFileOperationResult
    {
        public NordetiaImage NordetiaImage { get; set; }
        public ImageFile ImageFile { get; set; }
        public ImageFileOperationType OperationType { get; set; }
        public ImageFileModificationType ModificationType { get; set; }
        public NordetiaImage RemovedNordetiaImage { get; set; }
    }
}
