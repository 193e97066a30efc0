/*
 * Carries a library id, a set of completed folder ids and a processed image-file count.
 */
namespace Nordetia.Core.Services.Jobs
{
	public class UpgradeFaceTemplatesJobData
	{
		public long LibraryId { get; set; }
		public System.Collections.Generic.HashSet<int> CompletedFolderIds { get; set; }
		public int ProcessedImageFileCount { get; set; }
	}
}
