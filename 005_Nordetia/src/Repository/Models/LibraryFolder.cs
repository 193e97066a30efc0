/*
 * A node in a library's folder tree: a root folder links to its Library, and a sub-folder links to
 * its Parent. Each node holds child folders and name-pattern and file-type rules. The full path
 * and the owning library are found by walking Parent links up to the root. A new folder starts
 * included, with empty child and rule lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Nordetia.Repository.Models
{
    public class LibraryFolder : IFolderContainer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Removed { get; set; }

        // Populated only if the folder is a root folder
        public long? LibraryId { get; set; }
        public Library Library { get; set; }

        // Populated only if the folder is a sub-folder 
        public int? ParentId { get; set; }
        public LibraryFolder Parent { get; set; }

        public ICollection<LibraryFolder> Folders { get; set; }
        public ICollection<NamePatternRule> NamePatternRules { get; set; }
        public ICollection<FileTypeRule> FileTypeRules { get; set; }

        /// <summary>
        /// Built recursively upward; for example, library path C:\Photos, root folder 2020 and
        /// child Trip give C:\Photos\2020\Trip. With neither link set, the result is just Name.
        /// </summary>
        public string Path => System.IO.Path.Combine(Parent?.Path ?? this.Library?.Path ?? string.Empty, Name);

        /// <summary>
        /// True if this folder or any folder below it has a rule; a null collection counts as
        /// having none.
        /// </summary>
        public bool HasRules => NamePatternRules?.Count > 0 || FileTypeRules?.Count > 0 || Folders?.Any(f => f.HasRules) == true;

        public bool IsIncluded { get; set; }

        public LibraryFolder()
        {
            Folders = new List<LibraryFolder>();
            NamePatternRules = new List<NamePatternRule>();
            FileTypeRules = new List<FileTypeRule>();
            IsIncluded = true;
        }

        public void AddFolder(LibraryFolder folder)
        {
            // This does not set the child's Parent or ParentId.
            Folders.Add(folder);
        }

        public Library GetParentLibrary()
        {
            // Recurses to the root. This folder's own Library is used only when the parent chain
            // gives none.
            var library = Parent?.GetParentLibrary() ?? Library;

            return library;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
