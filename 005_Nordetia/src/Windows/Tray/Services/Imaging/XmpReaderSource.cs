/*
 * Where XMP metadata is read from: embedded in the file or a sidecar.
 */
namespace Nordetia.Windows.Tray.Services.Imaging
{
    public enum XmpReaderSource
    {
        Embedded,
        Sidecar
    }


}
