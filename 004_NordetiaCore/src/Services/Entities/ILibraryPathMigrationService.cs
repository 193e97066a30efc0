/*
 * Declares how to validate a proposed new path for a library, given by id, and how to migrate the
 * library there.
 */
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Entities
{
    public interface ILibraryPathMigrationService
    {
        Task<bool> MigrateLibraryPath(long libraryId, string newPath);
        Task<PathValidationResult> ValidateMigrationPath(long libraryId, string newPath);
    }
}
