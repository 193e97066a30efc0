/*
 * Holds the result of an image file operation: the image and file involved, the operation and
 * modification kinds, and any removed image.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services;

public class ImageFileOperationResult
{
    public NordetiaImage NordetiaImage { get; set; }

    public ImageFile ImageFile { get; set; }

    public ImageFileOperationType OperationType { get; set; }

    public ImageFileModificationType ModificationType { get; set; }

    public NordetiaImage RemovedNordetiaImage { get; set; }
}
