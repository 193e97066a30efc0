using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Result of path validation
    /// </summary>
    public class PathValidationResult
    {
        /// <summary>
        /// Whether the path is valid for migration
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Error message if validation fails
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Whether the target path exists
        /// </summary>
        public bool PathExists { get; set; }
    }

    /// <summary>
    /// Service for migrating library paths to a new location
    /// </summary>
    public class LibraryPathMigrationService : ILibraryPathMigrationService
    {
        /// <summary>
        /// Writes to the NLog logger for this class.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly ILibraryService libraryService;
    
        /// <summary>
        /// Initializes a new instance of the LibraryPathMigrationService
        /// </summary>
        /// <param name="dbContextScopeFactory">Factory for database contexts</param>
        /// <param name="libraryService">Service for library operations</param>
        public LibraryPathMigrationService(
            IDbContextScopeFactory dbContextScopeFactory,
            ILibraryService libraryService)
        {
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.libraryService = libraryService;
        }

        /// <summary>
        /// Validates a new path for library migration
        /// </summary>
        /// <param name="libraryId">The ID of the library</param>
        /// <param name="newPath">The new path to validate</param>
        /// <returns>Validation result with status and error message if invalid</returns>
        public Task<PathValidationResult> ValidateMigrationPath(long libraryId, string newPath)
        {
            var result = new PathValidationResult();
        
            try
            {
                // Normalize and validate path
                newPath = Path.GetFullPath(newPath);
            
                // Check if path exists
                result.PathExists = Directory.Exists(newPath);

                // Get the library
                var library = libraryService.GetLibrary(libraryId);
                if (library == null)
                {
                    result.IsValid = false;
                    result.ErrorMessage = Resources.Strings.LibraryPathMigration_LibraryNotFound;
                    return Task.FromResult(result);
                }

                // Check if path is same as current path
                if (string.Equals(library.Path, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    result.IsValid = false;
                    result.ErrorMessage = Resources.Strings.LibraryPathMigration_SamePathError;
                    return Task.FromResult(result);
                }

                // Check if path is already used by another library
                var existingLibrary = libraryService.FindLibraryFromPath(newPath);
                // A match on this same library is allowed, so a library is never reported as
                // clashing with itself.
                if (existingLibrary != null && existingLibrary.Id != libraryId)
                {
                    result.IsValid = false;
                    result.ErrorMessage = string.Format(
                        Resources.Strings.LibraryPathMigration_PathAlreadyUsed,
                        existingLibrary.Path);
                    return Task.FromResult(result);
                }

                // All checks passed
                result.IsValid = true;
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error validating migration path: {0}", newPath);
                result.IsValid = false;
                // The exception text is shown as is, unlike the localized messages above.
                result.ErrorMessage = "Error validating path: " + ex.Message;
                return Task.FromResult(result);
            }
        }

        /// <summary>
        /// Migrates library paths from old path to new path.
        /// Updates the library base path - all relative paths and thumbnails remain valid.
        /// </summary>
        /// <param name="libraryId">The ID of the library to migrate</param>
        /// <param name="newPath">The new library path</param>
        /// <returns>True if migration was successful, false otherwise</returns>
        public async Task<bool> MigrateLibraryPath(long libraryId, string newPath)
        {
            Logger.Info("MigrateLibraryPath: Migrating library {0} to {1}", libraryId, newPath);
        
            try
            {
                // Normalize and validate path
                newPath = Path.GetFullPath(newPath);
            
                // Validate the path first
                var validationResult = await ValidateMigrationPath(libraryId, newPath);
                if (!validationResult.IsValid)
                {
                    Logger.Warn("MigrateLibraryPath: Validation failed - {0}", validationResult.ErrorMessage);
                    return false;
                }

                using (var dbContextScope = dbContextScopeFactory.Create())
                {
                    var db = dbContextScope.DbContexts.Get<Nordetia.Repository.NordetiaDataContext>();
                
                    // The library is read again inside this scope, so the change is tracked and
                    // saved by this scope's context.
                    var library = await db.Libraries.FirstOrDefaultAsync(l => l.Id == libraryId);
                    if (library == null)
                    {
                        Logger.Error("MigrateLibraryPath: Library {0} not found", libraryId);
                        return false;
                    }

                    string oldPath = library.Path;
                
                    // Update library path only - relative paths in DB remain valid
                    Logger.Debug("MigrateLibraryPath: Updating path from '{0}' to '{1}'", oldPath, newPath);
                    // Only the base path changes. Folder and image records hold paths relative to
                    // it, so they stay valid.
                    library.Path = newPath;
                
                    // Check if there are any image files in this library (they use relative paths)
                    var imageCount = await db.ImageFiles.CountAsync(i => i.LibraryId == libraryId);
                    Logger.Debug("MigrateLibraryPath: Library contains {0} image files (relative paths, no update needed)", imageCount);

                    // Save changes
                    await dbContextScope.SaveChangesAsync();
                
                    Logger.Info("MigrateLibraryPath: Successfully migrated library {0} from '{1}' to '{2}'", 
                        libraryId, oldPath, newPath);
                    
                    // Update the dirty state to trigger refresh
                    await libraryService.SetDirty(libraryId);
                
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "MigrateLibraryPath: Error migrating library {0} to {1}", libraryId, newPath);
                return false;
            }
        }
    }
}
