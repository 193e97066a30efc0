/*
 * Holds the import source type and library folder as a plain settable pair.
 */
using Nordetia.ViewModels.Import;

namespace Nordetia.ViewModels
{
    public class ImportSelectParametersResult
    {
        public ImportSourceType ImportSourceType { get; set; }
        public string LibraryFolder { get; set; }
    }
}
