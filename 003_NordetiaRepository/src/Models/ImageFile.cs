using System;

namespace Nordetia.Repository.Models
{
	/// <summary>
	/// One file on disk that belongs to a library. Several files can point at the same
	/// NordetiaImage.
	/// </summary>
	public class ImageFile
	{
		public long Id { get; set; }
		public long LibraryId { get; set; }
		public Library Library { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		/// <summary>
		/// These times are UTC and are compared against the file system to find changed files.
		/// </summary>
		public DateTime FileCreationTimeUtc { get; set; }
		public DateTime FileLastWriteTimeUtc { get; set; }
		/// <summary>
		/// Null when the image has no sidecar file.
		/// </summary>
		public DateTime? SidecarFileLastWriteTimeUtc { get; set; }
		public DateTime? LastScannedDate { get; set; }
		public long NordetiaImageId { get; set; }
		public NordetiaImage NordetiaImage { get; set; }
	}
}
