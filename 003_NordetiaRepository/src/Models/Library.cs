/*
 * Root of a scanned folder tree: a path, monitoring and scheduled-scan switches, its image files
 * and its top-level folders. HasRules is true when any folder in the tree carries a rule.
 */
using Nordetia.Repository.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Nordetia.Repository.Models
{
	public class Library : IFolderContainer
	{
		public long Id { get; set; }
		public string Path { get; set; }
		public DateTime CreatedOn { get; set; }
		/// <summary>
		/// Delegates to each top-level folder's recursive HasRules, so rules deep in the tree count
		/// too.
		/// </summary>
		public bool HasRules => Folders.Any(f => f.HasRules);

		public bool LiveFolderMonitoring { get; set; } = true;

		public bool EnableScheduledLibraryScan { get; set; } = true;
		public ICollection<ImageFile> ImageFiles { get; set; } = new List<ImageFile>();
		public ICollection<LibraryFolder> Folders { get; set; } = new List<LibraryFolder>();

		public Library()
		{
			// Property initializers run before the constructor body, so ImageFiles ends up a
			// HashSet and not the List from its initializer.
			ImageFiles = new HashSet<ImageFile>();
		}

		public void AddFolder(LibraryFolder folder)
		{
			Folders.Add(folder);
		}
	}
}
