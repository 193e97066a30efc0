/*
 * Node in a library's folder tree. A top-level folder links to its Library; deeper folders link to
 * their Parent. Path is rebuilt on each read by walking up that chain. HasRules looks down the
 * chain through subfolders. GetParentLibrary walks up to the owning library.
 */
using Nordetia.Repository.Enums;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Nordetia.Repository.Models
{
	public class LibraryFolder : IFolderContainer
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public bool Removed { get; set; }

		//[Top level folder (Library), not required to have a parent]
		public long? LibraryId { get; set; }
		public Library Library { get; set; }

		//[Folders below top level do not have a Library]
		public int? ParentId { get; set; }
		public LibraryFolder Parent { get; set; }

		/// <summary>
		/// Recurses through Parent until it reaches the Library path. Example: library "C:\Photos",
		/// child "2020", grandchild "Summer" gives "C:\Photos\2020\Summer". If neither navigation
		/// is loaded, the result is just Name.
		/// </summary>
		public string Path => System.IO.Path.Combine(Parent?.Path ?? Library?.Path ?? string.Empty, Name);
		/// <summary>
		/// True if this folder has a name-pattern or file-type rule, or any descendant does. Null
		/// collections count as no rules.
		/// </summary>
		public bool HasRules => (NamePatternRules?.Count > 0) || (FileTypeRules?.Count > 0) || (Folders?.Any(f => f.HasRules) == true);

		public ICollection<LibraryFolder> Folders { get; set; } = new List<LibraryFolder>();
		public ICollection<NamePatternRule> NamePatternRules { get; set; } = new List<NamePatternRule>();
		public ICollection<FileTypeRule> FileTypeRules { get; set; } = new List<FileTypeRule>();


		//[Default = true]
		public bool IsIncluded { get; set; } = true;


		public LibraryFolder()
		{
		}

		public void AddFolder(LibraryFolder folder)
		{
			Folders.Add(folder);
		}

		public Library GetParentLibrary()
		{
			// Recurses upward, so only the top folder's Library is returned. Null comes back if
			// that navigation is not loaded.
			return Parent?.GetParentLibrary() ?? Library;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
