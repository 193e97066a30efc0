/*
 * Maps file-system paths onto a tree of stored library folders, walking one path segment at a time
 * and optionally creating missing folders. It also marks folders removed or restored, saves edits,
 * and evaluates the scan rules a folder inherits from its ancestors. Absolute paths are cut to
 * paths relative to the library, which GetFolderByRelativePath resolves recursively through
 * GetFolderByName and Create. Writing methods open their own context scope and save at its end.
 */
using System;
using System.IO;
using System.Linq;
using EntityFrameworkCore.DbContextScope;
using Nordetia.Core.Imaging;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class LibraryFolderService : GenericEntityService<LibraryFolder, NordetiaDataContext>, ILibraryFolderService
    {
        public LibraryFolder GetFolderByAbsolutePath(IFolderContainer library, string path)
        {
            // Returns null unless the path lies under the library path; the prefix is cut after
            // dropping one trailing separator, so library path "/photos/" and path
            // "/photos/2020/jan" give "/2020/jan".
            return path.StartsWith(library.Path) ? GetFolderByRelativePath(library, path.Substring(RemoveTrailingSlash(library).Length), false) : null;
        }

        public LibraryFolder GetFolderByAbsolutePath(IFolderContainer library, string path, bool createIfDoesNotExist)
        {
            return path.StartsWith(library.Path) ? GetFolderByRelativePath(library, path.Substring(RemoveTrailingSlash(library).Length), createIfDoesNotExist) : null;
        }

        public LibraryFolder GetFolderByRelativePath(IFolderContainer container, string path, bool createIfDoesNotExist)
        {
            // Leading separators are trimmed, so "/2020/jan" splits into folder name "2020" and
            // remainder "jan", which is then resolved with "2020" as the new container.
            path = path.TrimStart(Path.DirectorySeparatorChar);
            var folderSepIndex = path.IndexOf(Path.DirectorySeparatorChar);
            var folderName = path;
            var relPath = string.Empty;
            if (folderSepIndex >= 0)
            {
                folderName = path.Substring(0, folderSepIndex);
                relPath = path.Substring(folderName.Length + 1, path.Length - folderName.Length - 1);
            }

            var thisFolder = GetFolderByName(container, folderName, createIfDoesNotExist);
            // Stops with null as soon as a segment is missing and not created; an empty remainder
            // means the last segment was reached.
            return thisFolder == null ? thisFolder : string.IsNullOrEmpty(relPath) ? thisFolder : GetFolderByRelativePath(thisFolder, relPath, createIfDoesNotExist);
        }

        private LibraryFolder GetFolderByName(IFolderContainer container, string name, bool createIfDoesNotExist)
        {
            // The name match is exact and case-sensitive; a new folder is attached to the
            // container as its parent folder or as its library, depending on the container's type.
            var thisFolder = container.Folders.FirstOrDefault(f => f.Name.Equals(name));
            if (thisFolder == null && createIfDoesNotExist)
                thisFolder = Create(name, container as LibraryFolder, container as Library, true);
            return thisFolder;
        }

        public void AddFolderByPath(Library container, string folderPath)
        {
            using var dbContextScope = DbContextScopeFactory.Create();
            var existingFolder = GetFolderByAbsolutePath(container, folderPath, true);
            // A folder already stored (Id above zero) is marked not removed again; a folder just
            // made by Create is left as created.
            if (existingFolder.Id > 0)
            {
                existingFolder.Removed = false;
                Update(existingFolder);
            }

            dbContextScope.SaveChanges();
        }

        public void RemoveFolderByPath(Library container, string oldFolderPath)
        {
            using var dbContextScope = DbContextScopeFactory.Create();
            var existingFolder = GetFolderByAbsolutePath(container, oldFolderPath);

            // Removal only sets the Removed flag, so the row stays; nothing is saved when the path
            // matches no folder.
            if (existingFolder != null)
            {
                existingFolder.Removed = true;
                Update(existingFolder);
                dbContextScope.SaveChanges();
            }
        }

        public bool TestFolderRulesRecursive(LibraryFolder folder)
        {
            if (folder == null) return false;
            
            Logger.Info("for {Path}, folder name {Name}, library id {LibraryId}, parent id {ParentId}",
                folder.Path, folder.Name, folder.LibraryId, folder.ParentId);
            
            // A folder passes only if it is included, its name passes its scan rules, and each
            // ancestor passes the same test up to the root.
            return folder.IsIncluded && 
                   GetScanRules(folder).TestFolderName(folder.Name) && 
                   (folder.Parent == null || TestFolderRulesRecursive(folder.Parent));
        }

        public ScanRuleSet GetScanRules(LibraryFolder folder)
        {
            var result = new ScanRuleSet(GetAllRules(folder));
            // Each excluded extension becomes a name pattern such as "*" plus the extension, added
            // after the inherited rules.
            foreach (var ext in ImageUtils.EXCLUDED_EXT)
                result.Rules.Add(new NamePatternRule {Pattern = @"*" + ext});
            return result;
        }

        private static System.Collections.Generic.List<ScanRule> GetAllRules(LibraryFolder folder)
        {
            // Rules are gathered from the root down, with each level's file-type and name-pattern
            // rules merged by Union, which drops duplicates.
            return folder == null
                ? new System.Collections.Generic.List<ScanRule>()
                : folder.Parent == null
                    ? folder.FileTypeRules.Cast<ScanRule>().Union(folder.NamePatternRules.Cast<ScanRule>()).ToList()
                    : GetAllRules(folder.Parent).Union(folder.FileTypeRules.Cast<ScanRule>())
                        .Union(folder.NamePatternRules.Cast<ScanRule>())
                        .ToList();
        }

        public void Save(LibraryFolder folder)
        {
            if (folder == null)
                return;

            using var dbContextScope = DbContextScopeFactory.Create();
            var existingFolder = Find(folder.Id);
            if (existingFolder != null)
            {
                // Only Name and IsIncluded are copied, though the dirty check also compares
                // ParentId and LibraryId; an unknown Id throws.
                if (IsFolderDirty(folder, existingFolder))
                {
                    existingFolder.Name = folder.Name;
                    existingFolder.IsIncluded = folder.IsIncluded;
                    Update(existingFolder);
                }

                dbContextScope.SaveChanges();
            }
            else
            {
                throw new ArgumentException("Rule Set Does not exist with name " + folder.Name);
            }
        }

        private bool IsFolderDirty(LibraryFolder changed, LibraryFolder existing)
        {
            return changed.Name != existing.Name || changed.IsIncluded != existing.IsIncluded ||
                   changed.ParentId != existing.ParentId || changed.LibraryId != existing.LibraryId;
        }

        public LibraryFolder Create(string name, LibraryFolder folder, Library library, bool isIncluded)
        {
            using var dbContextScope = DbContextScopeFactory.Create();
            var newFolder = new LibraryFolder {Name = name, IsIncluded = isIncluded};

            if (library != null)
            {
                library.Folders.Add(newFolder);
                GetAmbientDbContext().Set<Library>().Update(library);
            }

            if (folder != null)
            {
                // A stored parent gets the new folder through its Folders collection; an unsaved
                // parent is linked through the Parent property, and the new folder is added
                // directly.
                if (folder.Id > 0)
                {
                    folder.Folders.Add(newFolder);
                    Update(folder);
                }
                else
                {
                    newFolder.Parent = folder;
                    Add(newFolder);
                }
            }

            dbContextScope.SaveChanges();
            return newFolder;
        }

        private string RemoveTrailingSlash(IFolderContainer folderContainer)
        {
            return folderContainer.Path.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? folderContainer.Path.Substring(0, folderContainer.Path.Length - 1)
                : folderContainer.Path;
        }
    }
}
