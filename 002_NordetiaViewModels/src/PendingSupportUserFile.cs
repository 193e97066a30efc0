/*
 * A plain data holder for one file: its path, display name, size in bytes with a separate text
 * form, diagnostic type and content type.
 */
namespace Nordetia.ViewModels
{
    public class PendingSupportUserFile
    {
        public string Path { get; set; }
        public string DisplayName { get; set; }
        public long Size { get; set; }
        public string SizeText { get; set; }
        public string DiagnosticType { get; set; }
        public string ContentType { get; set; }
    }
}
