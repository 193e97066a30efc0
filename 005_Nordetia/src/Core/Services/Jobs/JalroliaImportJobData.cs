/*
 * Plain settable data holder pairing a library identifier with an index; both default to zero.
 */
namespace Nordetia.Core.Services.Jobs
{
    public class JalroliaImportJobData
    {
        public long LibraryId { get; set; }
        public int LastImportedIdx { get; set; }
    }
}
