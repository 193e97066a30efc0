namespace Nordetia.Core.Imaging
{
    /// <summary>
    /// Camera RAW formats. SupportedFileExtensions lists, in lower case, the extensions that
    /// ImageFileUtilities.GetImageFileTypeFromFileName maps to ImageFileType.Raw; keep the two in
    /// step.
    /// </summary>
    public static class RAW
    {
        public static readonly string[] SupportedFileExtensions = new[]
        {
            ".3fr", ".arw", ".bay", ".braw", ".cap", ".cr2", ".cr3", ".crw", ".dcr", ".dcs", ".dng", ".drf",
            ".eip", ".erf", ".fff", ".iiq", ".k25", ".kdc", ".mdc", ".mef", ".mos", ".mrw", ".nef", ".nrw",
            ".orf", ".pef", ".ptx", ".pxn", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srf", ".srw", ".x3f"
        };
    }
}
