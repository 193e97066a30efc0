using System.IO;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// File-type identification and path helpers for image files.
    /// </summary>
    public interface IImageFileUtilities
    {
        /// <summary>
        /// Identifies the type from the file at the path, as opposed to the stream or the name
        /// alone.
        /// </summary>
        ImageFileType GetImageFileType(string filePath);
        /// <summary>
        /// Reads from the stream's current position; callers sharing the stream may need to rewind
        /// it afterwards.
        /// </summary>
        ImageFileType GetImageFileTypeFromStream(Stream stream);
        /// <summary>
        /// Uses only the name or extension, so a mislabelled file is reported by its extension
        /// rather than its contents.
        /// </summary>
        ImageFileType GetImageFileTypeFromFileName(string filePath);

        /// <summary>
        /// Returns true if the file type can be read natively by every supported
        /// downstream consumer (SDK, metadata reader, UI bitmap loader) — i.e.
        /// JPEG, PNG, or BMP. Other formats (HEIC, AVIF) get a sibling JPEG
        /// "proxy" generated and used on the read path.
        /// </summary>
        bool IsNativelySupportedFileType(string filePath);
        /// <summary>
        /// Type-based overload for callers that already resolved the ImageFileType, avoiding
        /// another look at the file.
        /// </summary>
        bool IsNativelySupportedFileType(ImageFileType imageFileType);

        /// <summary>
        /// Returns the sibling "{filePath}.nordetia.jpg" path used as the read-path
        /// proxy for formats where <see cref="IsNativelySupportedFileType"/> is
        /// false. If the source is itself a supported type the input path is
        /// returned unchanged. If the proxy already exists on disk it is
        /// reused; callers that need an up-to-date proxy should additionally
        /// check <see cref="Nordetia.Core.Services.Imaging.IJpegImageConverter.IsProxyConversionStale"/>
        /// and regenerate when the source is newer.
        /// </summary>
        string GetProxyJpegFileName(string filePath);

        /// <summary>
        /// Returns the full path to the sibling proxy JPEG (proxies live next
        /// to their source image; the file name is derived by <see cref="GetProxyJpegFileName"/>).
        /// If the source is already a supported type the input path is returned
        /// unchanged.
        /// </summary>
        string GetProxyJpegFilePath(string filePath);

        /// <summary>
        /// Path the read pipeline should open: the source file when its type
        /// passes <see cref="IsNativelySupportedFileType"/>, otherwise the
        /// sibling proxy.
        /// </summary>
        string ResolveNativelySupportedFile(string filePath);

        /// <summary>
        /// Deletes any existing proxy sidecar and regenerates it from the
        /// source. Returns the resulting in-library path (the proxy). For
        /// natively supported types just returns the source path unchanged.
        /// </summary>
        string RegenerateProxyJpeg(string filePath);

        /// <summary>
        /// If <paramref name="proxyFilePath"/> ends in the ".nordetia.jpg" proxy
        /// suffix, returns the path of the underlying source file. Otherwise
        /// returns the input unchanged. Used by importers / cleanup code so
        /// the library DB can store the source path, not the derived proxy.
        /// Suffix-based (no regex) so library paths containing a dot (e.g.
        /// DigiKam-style "C:\Library.20120306") are safe.
        /// </summary>
        string GetSourceFileNameFromProxy(string proxyFilePath);

        /// <summary>
        /// Takes the already known file type so the check does not have to identify the file again.
        /// </summary>
        bool CanReadOrientationFromExif(string filePath, ImageFileType imageFileType);
    }
}
