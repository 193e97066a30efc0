/*
 * Logs the request, then passes a list of person ids, a destination folder and a file naming
 * format to the thumbnail service, which does the export. The command cannot be undone: CanUndo
 * reports false, and Undo and Redo return finished tasks without doing any work.
 */
using MvvmCross;
using NLog;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Entities;


namespace Nordetia.Core.Commands.Common
{
	public class ExportFaceIdentifyingThumbnailsCommand : UndoableCommand
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();

		private long[] peopleIds;
		private string destFolder;
		private PersonNameFormat nameFormat;
		private IThumbnailService thumbnailService;

		/// <summary>
		/// Exports people's images as thumbnails to the destination folder
		/// </summary>
		/// <param name="peopleIds">Collection of people's ids</param>
		/// <param name="destFolder">Destination folder</param>
		/// <param name="nameFormat">File naming convention</param>
		public ExportFaceIdentifyingThumbnailsCommand(long[] peopleIds, string destFolder, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
		{
			this.peopleIds = peopleIds;
			this.destFolder = destFolder;
			this.nameFormat = nameFormat;
			this.thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
		}

		public override Task<bool> CanUndo()
		{
			return Task.FromResult(false);
		}

		public override async Task Execute()
		{
			logger.Debug("Executing People's Identifying Thumbnail Export for {0} person(s): {1} (Format: {2})",
				peopleIds.Length,
				peopleIds.ToCommaSeparatedString(),
				nameFormat
			);

			// All export work, including file naming, happens in the thumbnail service; the
			// command keeps no state from it to reverse.
			await thumbnailService.ExportFaceIdentifyingThumbnails(peopleIds, destFolder, nameFormat);
		}

		public override Task Redo()
		{
			return Task.CompletedTask;
		}

		public override Task Undo()
		{
			return Task.CompletedTask;
		}
	}
}
