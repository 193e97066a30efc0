/*
 * Image formats with explicit values; Unsupported is 0, the enum default.
 */
namespace Nordetia.Repository.Models
{
    public enum ImageFileType
    {
        Unsupported = 0,
        Jpeg = 1,
        Png = 2,
        Tiff = 3,
        Heic = 4,
        Raw = 5
    }
}
