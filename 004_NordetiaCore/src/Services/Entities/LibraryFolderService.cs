/*
 * Maps absolute filesystem paths to LibraryFolder records of a library by matching the library
 * prefix and then walking the remaining path one segment at a time, optionally creating missing
 * records along the way. AddFolderByPath and RemoveFolderByPath use that lookup to clear or set
 * the Removed flag. Scan rules for a folder are built by merging the rule lists of the folder and
 * all its ancestors. Create saves each new record at once, then links it into the in-memory
 * Folders collection of its parent or library, so later lookups within the same walk can find it.
 */
using Zejji.Entity;
using Nordetia.Repository.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using Nordetia.Core.Imaging;
using System.IO;
using System.Collections.Generic;

namespace Nordetia.Core.Services.Entities
{
    public class LibraryFolderService : GenericEntityService<LibraryFolder, Nordetia.Repository.NordetiaDataContext>, ILibraryFolderService
    {
        public LibraryFolderService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator)
            : base(dbContextScopeFactory, ambientDbContextLocator, "LibraryService")
        { }

        public LibraryFolder GetFolderByAbsolutePath(IFolderContainer library, string path)
        {
            return GetFolderByAbsolutePath(library, path, false);
        }

        /// <summary>
        /// Example: library path "C:\Lib\" and path "C:\Lib\a\b" give libPath "C:\Lib" and relative
        /// "a\b". A path equal to the library path resolves to the root folder, and a path outside
        /// the library returns null.
        /// </summary>
        public LibraryFolder GetFolderByAbsolutePath(IFolderContainer library, string path, bool createIfDoesNotExist)
        {
            if (library != null && !string.IsNullOrWhiteSpace(path))
            {
                if (string.IsNullOrWhiteSpace(library.Path))
                    return null;

                var libPath = IOUtilities.GetLongPathIfAvailable(RemoveTrailingPathSeparator(library));
                var p = IOUtilities.GetLongPathIfAvailable(path);

                // The path must start with the library path and then end or go on with a separator,
                // so "C:\Lib2\x" does not match a library at "C:\Lib".
                if(p.StartsWith(libPath, StringComparison.OrdinalIgnoreCase) == false
                    || (p.Length > libPath.Length && p[libPath.Length] != Path.DirectorySeparatorChar && p[libPath.Length] != Path.AltDirectorySeparatorChar))
                    return null; 

                var relative = p.Length == libPath.Length
                    ? string.Empty
                    : p.Substring(libPath.Length)
                       .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                if (string.IsNullOrEmpty(relative))
                    return GetLibraryRootFolder(library, createIfDoesNotExist);

                // The root folder is used as the container when it exists; otherwise segments are
                // looked up directly among the library's folders, and this branch never creates a
                // root record.
                return GetFolderByRelativePath(GetLibraryRootFolder(library, false) ?? library, relative, createIfDoesNotExist);
            }

            return null;
        }

        /// <summary>
        /// A root record is a folder that is not removed, has no parent and has an empty name; one
        /// can only be created when the container is a Library.
        /// </summary>
        private LibraryFolder GetLibraryRootFolder(IFolderContainer library, bool createIfDoesNotExist)
        {
            var root = library.Folders?.FirstOrDefault(f =>
                f != null &&
                !f.Removed &&
                !f.ParentId.HasValue &&
                string.IsNullOrEmpty(f.Name));

            if (root != null || !createIfDoesNotExist)
                return root;

            if (library is Library lib)
            {
                // create root record
                return Create(string.Empty, null, lib, true);
            }

            return null;
        }


        public LibraryFolder GetFolderByRelativePath(IFolderContainer container, string path, bool createIfDoesNotExist)
        {
            // Splits off the first segment only, then recurses on the rest. Example: "a\b\c" gives
            // folderName "a" and relativePath "b\c", and the next call splits "b\c".
            int x = path.IndexOf(System.IO.Path.DirectorySeparatorChar);
            string folderName = path;
            string relativePath = string.Empty;
            if (x >= 0)
            {
                folderName = path.Substring(0, x);
                relativePath = path.Substring(folderName.Length + 1, path.Length - folderName.Length - 1);
            }

            var folder = GetFolderByName(container, folderName, createIfDoesNotExist);

            if (folder == null) //doesnt exist or wasnt created
                return folder;

            return string.IsNullOrEmpty(relativePath) ? folder : GetFolderByRelativePath(folder, relativePath, createIfDoesNotExist);
        }

        private LibraryFolder GetFolderByName(IFolderContainer container, string path, bool createIfDoesNotExist)
        {
            // Names match case-insensitively and the Removed flag is not checked, so a removed
            // folder is still returned; AddFolderByPath relies on this to revive it.
            LibraryFolder folder = container.Folders.FirstOrDefault(f => string.Equals(f.Name, path, StringComparison.OrdinalIgnoreCase));
            if (folder == null && createIfDoesNotExist)
            {
                // The two casts let Create attach the new record either under a parent folder or
                // directly under a library, depending on the container's type.
                folder = Create(path, container as LibraryFolder, container as Library, true);
            }

            return folder;
        }

        public void AddFolderByPath(Library container, string folderPath)
        {
            using (var ctx = DbContextScopeFactory.Create())
            {
                var folder = GetFolderByAbsolutePath(container, folderPath, true);
                // Whether the folder was found or just created, Removed is cleared and the change
                // is saved.
                if (folder != null && folder.Id > 0)
                {
                    folder.Removed = false;
                    Update(folder);
                }
                ctx.SaveChanges();
            }
        }

        public void RemoveFolderByPath(Library container, string oldFolderPath)
        {
            using (var ctx = DbContextScopeFactory.Create())
            {
                // Lookup only, with no creation; if the path is not found, nothing is changed or
                // saved.
                var folder = GetFolderByAbsolutePath(container, oldFolderPath);
                if (folder != null)
                {
                    folder.Removed = true;
                    Update(folder);

                    ctx.SaveChanges();
                }
            }
        }

        public bool TestFolderRulesRecursive(LibraryFolder folder)
        {
            if (folder == null)
                return false;
            Logger.Info("Folder path to be tested: '{0}' | Folder Name: '{1}' | Library Id: '{2}' | Parent Id: '{3}'", folder.Path, folder.Name, folder.LibraryId, folder.ParentId);

            // A folder passes only if it is included, its name passes its merged rules, and every
            // ancestor up to the parentless top also passes; the rules are rebuilt at each level.
            return folder.IsIncluded && GetScanRules(folder).TestFolderName(folder.Name) && (folder.Parent == null || TestFolderRulesRecursive(folder.Parent));
        }

        public ScanRuleSet GetScanRules(LibraryFolder folder)
        {
            // Starts from the merged rules of the folder and its ancestors, then adds one "*" +
            // ext name pattern for each entry in ImageUtils.EXCLUDED_EXT.
            ScanRuleSet scanRules = new ScanRuleSet(GetRuleListForFolder(folder));
            foreach (var ext in ImageUtils.EXCLUDED_EXT)
            {
                var namePatternRule = new NamePatternRule();
                namePatternRule.Pattern = "*" + ext;
                scanRules.Rules.Add(namePatternRule);
            }
            return scanRules;
        }

        /// <summary>
        /// Ancestor rules come first and the folder's own rules follow; Union drops entries the
        /// default comparer considers equal.
        /// </summary>
        private static List<ScanRule> GetRuleListForFolder(LibraryFolder folder)
        {
            if (folder == null)
                return new List<ScanRule>();
            else if (folder.Parent == null)
                return folder.FileTypeRules.Cast<ScanRule>().Union(folder.NamePatternRules.Cast<ScanRule>()).ToList();
            else
                return GetRuleListForFolder(folder.Parent)
                    .Union(folder.FileTypeRules.Cast<ScanRule>())
                    .Union(folder.NamePatternRules.Cast<ScanRule>()).ToList();
        }

        private bool AreEqual(LibraryFolder a, LibraryFolder b)
        {
            // Compares only the fields that affect identity and inclusion; Save writes back just
            // Name and IsIncluded.
            return a.Name == b.Name && a.IsIncluded == b.IsIncluded && a.ParentId == b.ParentId && a.LibraryId == b.LibraryId;
        }

        public void Save(LibraryFolder folder)
        {
            if (folder != null)
            {
                using (var ctx = DbContextScopeFactory.Create())
                {
                    // Only existing records can be saved; an unknown Id throws ArgumentException,
                    // so new folders must go through Create.
                    LibraryFolder folderDB = Find(folder.Id);
                    if (folderDB != null)
                    {
                        if (!AreEqual(folder, folderDB))
                        {
                            folderDB.Name = folder.Name;
                            folderDB.IsIncluded = folder.IsIncluded;
                            Update(folderDB);
                        }

                        ctx.SaveChanges();
                    }
                    else
                    {
                        throw new ArgumentException("Could not save new folder " + folder.Name);
                    }
                }
            }
        }

        public LibraryFolder Create(string name, LibraryFolder folder, Library library, bool isIncluded)
        {
            using (var ctx = DbContextScopeFactory.Create())
            {
                if (library == null && folder != null)
                    library = folder.Library ?? folder.GetParentLibrary();

                // LibraryId is set only for top-level folders; child folders are tied to their
                // library through the parent chain.
                LibraryFolder folderDB = new LibraryFolder
                {
                    Name = name,
                    IsIncluded = isIncluded,
                    LibraryId = folder == null ? library?.Id : null
                };

                // A parent that already has an Id is linked by key, while an unsaved parent is
                // linked by its navigation property instead.
                if (folder != null && folder.Id > 0)
                    folderDB.ParentId = folder.Id;
                else if (folder != null)
                    folderDB.Parent = folder;
                Add(folderDB);
                ctx.SaveChanges();
                // The navigation properties are set again after the save so that the in-memory
                // graph points at the same parent and library objects the caller holds.
                folderDB.Parent = folder;
                folderDB.Library = folder == null ? library : null;

                // Adding the record to the container's collection lets a following GetFolderByName
                // in the same recursive walk find it without reloading.
                if (library != null && folder == null && !library.Folders.Contains(folderDB))
                    library.Folders.Add(folderDB);
                if (folder != null && !folder.Folders.Contains(folderDB))
                    folder.Folders.Add(folderDB);

                return folderDB;
            }
        }

        private string RemoveTrailingPathSeparator(IFolderContainer library)
        {
            // Only a trailing backslash is removed, so "C:\Lib\" becomes "C:\Lib".
            return library.Path.EndsWith("\\") ? library.Path.Substring(0, library.Path.Length - 1) : library.Path;
        }
    }
}
