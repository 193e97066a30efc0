/*
 * Declares an asynchronous call that writes an HTML slideshow of the given image files to an
 * output path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Export
{
    public interface IPhotoHtmlSlideshowService
    {
        Task GenerateSlideshowAsync(IReadOnlyList<ImageFile> imageFiles, string outputFilePath);
    }
}
